/*
 * Drives the main window: it switches between three views (associated computers, own shares,
 * shares received), runs user actions one at a time through Run, and refreshes the configuration
 * and peer query results every five seconds. The busy and closing flags gate every action, dialog
 * and refresh, so only one modal operation runs at a time. A refresh drops its results when its
 * generation is no longer the latest or the configuration revision has moved past its snapshot.
 * Render methods rebuild a list only when its rows changed, and they restore selection and scroll
 * position. Quit stops the timers, update checks, searches and runtime before it closes the
 * window, and an accepted update install ends in Quit.
 */
using Sysatia.Core;
using Sysatia.Diagnostics;
using Sysatia.Installation;
using Sysatia.Installation.Updates;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace Sysatia.Desktop;
public partial class MainWindow:Window{
 /// <summary>
 /// Latest search task for each panel. RefreshSearches starts a periodic rerun only after the
 /// previous task has completed.
 /// </summary>
 private Task ownSearchTask=Task.CompletedTask;
 private Task receivedSearchTask=Task.CompletedTask;
 /// <summary>
 /// Cancellation source of the running search for each panel. A new search cancels the previous
 /// one, and SearchCore clears the field only if it still holds that search's own source.
 /// </summary>
 private CancellationTokenSource?ownSearchCancellation;
 private CancellationTokenSource?receivedSearchCancellation;
 /// <summary>
 /// Each new search increments its panel's version, and a search's callbacks act only while their
 /// captured version is still the latest.
 /// </summary>
 private long ownSearchVersion;
 private long receivedSearchVersion;
 /// <summary>
 /// UTC start time of the latest search, used to rerun a nonempty search at most once every 30
 /// seconds.
 /// </summary>
 private DateTime ownSearchAt;
 private DateTime receivedSearchAt;
 /// <summary>
 /// Every search task that has not yet finished, so StopSearches can await them all during
 /// shutdown.
 /// </summary>
 private readonly HashSet<Task>searchJobs=[];
 private readonly DesktopRuntime runtime;
 /// <summary>
 /// Latest configuration snapshot. Its Revision decides whether a snapshot read later may replace
 /// it.
 /// </summary>
 private HostConfiguration configuration;
 /// <summary>
 /// Latest query result for each associated computer, sorted by name after each incremental update.
 /// </summary>
 private PeerResult[] results=[];
 /// <summary>
 /// Drives the automatic refresh and the periodic search reruns.
 /// </summary>
 private readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(5)};
 /// <summary>
 /// busy marks a modal action or dialog in progress. closing is set once shutdown begins. canClose
 /// lets WindowClosing allow the real close. updatingFilter mutes FilterChanged while the filter is
 /// rebuilt. refreshing marks a full refresh in flight. anyListingWarning holds the last known
 /// incomplete-listing state.
 /// </summary>
 private bool busy,closing,canClose,updatingFilter,refreshing,anyListingWarning;
 /// <summary>
 /// Each Refresh increments this counter. An older refresh sees the mismatch after an await and
 /// stops without touching the UI.
 /// </summary>
 private long refreshGeneration;
 /// <summary>
 /// Index of the current view: 0 computers, 1 own shares, 2 received shares.
 /// </summary>
 private int page;
 private HelpWindow?activeHelp;
 private bool automaticTourSuppressed;
 /// <summary>
 /// Context menu built in code for a computer row. UpdateActions enables or disables its two items.
 /// </summary>
 private readonly ContextMenu computerActions=new();
 private readonly MenuCardHighlight computerActionsHighlight=new();
 private readonly ObservableCollection<ComputerRow>computerRows=[];
 private readonly MenuItem CloseComputerDriveButton=new(){Header="Fermer le lecteur de cet ordinateur…",IsEnabled=false};
 private readonly MenuItem ForgetComputer=new(){Header="Dissocier cet ordinateur…",IsEnabled=false};
 private readonly DelayedActivity activity;
 private readonly DialogPreparation dialogPreparation=new();
 /// <summary>
 /// Set while a quit requested by the installer is queued on the dispatcher, so a repeated request
 /// is not queued a second time.
 /// </summary>
 private bool quitRequestPending;
 /// <summary>
 /// Cancelled by StopUpdateChecks. It is passed to update checks and to the reverification of a
 /// download.
 /// </summary>
 private readonly CancellationTokenSource updateStopping=new();
 private readonly DispatcherTimer updateTimer=new(){Interval=TimeSpan.FromMinutes(1)};
 private UpdateCheckCoordinator?updateChecks;
 /// <summary>
 /// Makes unused update downloads get cleaned only on the first check made by this window.
 /// </summary>
 private bool updateCacheChecked;
 private readonly StartupUpdateFlow startupUpdate=new();
 internal MainWindow(DesktopRuntime runtime){
  App.RecordLifecycle("main-window-initialize");
  InitializeComponent();
  activity=new(WaitingPanel.Present,null);
  // When the window is hidden, the activity indicator, any pending dialog preparation and the open
  // computer menu are dropped, so none of them outlives the visible window.
  IsVisibleChanged+=(_,_)=>{if(!IsVisible){activity.Stop();dialogPreparation.Cancel();computerActions.IsOpen=false;computerActionsHighlight.Close();}};
  Closed+=(_,_)=>{activity.Stop();dialogPreparation.Cancel();computerActions.IsOpen=false;computerActionsHighlight.Close();AssociationSuccess.Dismiss();};
  this.runtime=runtime;configuration=runtime.Store.Read();
  runtime.ListingWarningChanged+=OnListingWarningChanged;
  // The menu is created in code and is not in the window's tree, so it gets the window's resources
  // to find the ComputerActionsMenu and ComputerAction styles.
  computerActions.Resources=Resources;computerActions.SetResourceReference(StyleProperty,"ComputerActionsMenu");
  // Highlights the list row whose button opened the menu. ContainerFromElement yields null when
  // the placement target is not inside ComputersList.
  computerActions.Opened+=(_,_)=>computerActionsHighlight.Open(ItemsControl.ContainerFromElement(ComputersList,computerActions.PlacementTarget) as ListViewItem);
  computerActions.Closed+=(_,_)=>computerActionsHighlight.Close();
  CloseComputerDriveButton.SetResourceReference(StyleProperty,"ComputerAction");
  ForgetComputer.SetResourceReference(StyleProperty,"ComputerAction");
  CloseComputerDriveButton.Click+=CloseComputerDriveClick;
  ForgetComputer.Click+=ForgetComputerClick;
  ForgetComputer.SetResourceReference(Control.ForegroundProperty,"ErrorInk");
  computerActions.Items.Add(CloseComputerDriveButton);
  computerActions.Items.Add(ForgetComputer);
  ComputersList.ItemsSource=computerRows;
  App.RecordLifecycle("main-window-xaml-ready");LoadAppearance();
  App.RecordLifecycle("main-window-theme-ready");
  WindowLayout.Attach(this);
  LocalComputer.Text=configuration.Name;Title=$"Frérèche — {configuration.Name}";
  LabNotice.Visibility=configuration.PreparedLaboratory?Visibility.Visible:Visibility.Collapsed;
  // Each tick refreshes first and only then considers rerunning stale searches, so a rerun works
  // on the newest results.
  timer.Tick+=async(_,_)=>{await AutomaticRefresh();RefreshSearches();};
  timer.Start();
  StartUpdateChecks();
  Loaded+=async(_,_)=>{await AutomaticRefresh();await CheckUpdatesAutomatically();};
  Closed+=(_,_)=>{StopUpdateChecks();runtime.ListingWarningChanged-=OnListingWarningChanged;};
  Navigate(0);
 }
 /// <summary>
 /// Shows the panel and page texts for target 0, 1 or 2. Any other value gets the received texts
 /// but hides all three panels. The chosen navigation button is marked through its Tag. When client
 /// area animation is enabled, the content fades in from 0.7 opacity over 140 ms.
 /// </summary>
 private void Navigate(int target){
  page=target;ComputersPanel.Visibility=target==0?Visibility.Visible:Visibility.Collapsed;InviteCodeButton.Visibility=target==0?Visibility.Visible:Visibility.Collapsed;
  OwnPanel.Visibility=target==1?Visibility.Visible:Visibility.Collapsed;ReceivedPanel.Visibility=target==2?Visibility.Visible:Visibility.Collapsed;
  PageTitle.Text=target switch{0=>"Ordinateurs associés",1=>"Mes partages",_=>"Partagés avec moi"};
  PageDescription.Text=target switch{0=>"Retrouvez les dossiers que vos proches partagent avec vous.",1=>"Choisissez les dossiers de ce PC et les ordinateurs qui peuvent y accéder.",_=>"Ouvrez les fichiers avec vos applications habituelles. Ils restent sur le PC propriétaire."};
  var buttons=new[]{ComputersNav,OwnNav,ReceivedNav};
  for(int i=0;i<buttons.Length;i++){buttons[i].Tag=i==target?"Selected":null;AutomationProperties.SetHelpText(buttons[i],i==target?"Vue actuelle":"Ouvrir cette vue");}
  // ShowEmptyHint runs for every target, after the received rows are rebuilt, so its item count
  // sees the new rows.
  if(target==2)RenderReceived();ShowEmptyHint();
  if(SystemParameters.ClientAreaAnimation)ContentArea.BeginAnimation(OpacityProperty,new DoubleAnimation(0.7,1,TimeSpan.FromMilliseconds(140)));
 }
 /// <summary>
 /// Writes a hint into the status line only when the current view is empty and no action is
 /// running. Otherwise the status text stays as it is.
 /// </summary>
 private void ShowEmptyHint(){
  if(busy)return;
  if(page==0&&configuration.Computers.Length==0)StatusText.Text="Aucun PC associé. Affichez un code sur un PC, puis saisissez-le depuis l'autre.";
  else if(page==1&&configuration.Shares.Length==0)StatusText.Text="Vous ne partagez encore aucun dossier. Cliquez sur « Partager un dossier » pour commencer.";
  else if(page==2&&ReceivedList.Items.Count==0)StatusText.Text="Aucun dossier accessible dans cette vue. Le propriétaire doit ouvrir Frérèche et vous accorder un accès.";
 }
 /// <summary>
 /// Stops the activity indicator as soon as the dialog first renders, or at the latest when it
 /// returns. The handler is removed in finally, so the dialog keeps no reference to the window
 /// afterwards.
 /// </summary>
 private bool? ShowPreparedDialog(Window dialog){
  dialog.ContentRendered+=StopActivityOnRender;
  try{return dialog.ShowDialog();}finally{dialog.ContentRendered-=StopActivityOnRender;activity.Stop();}}
 /// <summary>
 /// Returns at once while another action or shutdown is under way. Otherwise it disables the
 /// content and the refresh button, starts the activity indicator with the message and records the
 /// duration. Any exception becomes a visible alert whose text can name the given computer and
 /// item, so callers let their errors propagate into Run. The controls are re-enabled and the
 /// actions recomputed in every case.
 /// </summary>
 private async Task Run(string message,Func<Task>action,string?computer=null,string?item=null){
  if(busy||closing)return;
  busy=true;ContentArea.IsEnabled=false;RefreshButton.IsEnabled=false;
  long started=System.Diagnostics.Stopwatch.GetTimestamp();DiagnosticEvents.Record("ui-action","started");
  var presentation=activity.Begin(message);
  Alert.Visibility=Visibility.Collapsed;
  try{await action();DiagnosticEvents.Record("ui-action","ok",System.Diagnostics.Stopwatch.GetElapsedTime(started));}
  catch(Exception error){DiagnosticLog.Error(DiagnosticEvent.UiAction,error);AlertText.Text=PeerActionError.Describe(error,computer,item);Alert.Visibility=Visibility.Visible;StatusText.Text="L'action n'a pas abouti.";}
  finally{activity.Stop();await presentation;busy=false;ContentArea.IsEnabled=true;RefreshButton.IsEnabled=true;UpdateActions();}
 }
 /// <summary>
 /// Shows the confirmation dialog with busy set, so timers and other actions stay idle meanwhile.
 /// Returns false without showing anything while busy or closing, and true only when the dialog
 /// returns true.
 /// </summary>
 private bool ConfirmComputerAction(string name,ComputerAction action){
  if(busy||closing)return false;
  busy=true;
  try{return new ComputerActionConfirmationWindow(name,action,darkAppearance){Owner=this}.ShowDialog()==true;}
  finally{busy=false;}
 }
 /// <summary>
 /// Does nothing while busy or closing. If a full refresh is already in flight, it only rereads the
 /// store off the UI thread and re-renders, logging failures to stderr without an alert. Otherwise
 /// it runs a background Refresh and shows an alert if that fails. The refreshing flag keeps the
 /// five-second timer and the post-action calls from stacking full refreshes.
 /// </summary>
 private async Task AutomaticRefresh(){
  if(busy||closing)return;
  if(refreshing){try{var snapshot=await Task.Run(runtime.Store.Read);configuration=snapshot;if(!busy&&!closing){RenderOwn();RenderOverview();}}catch(Exception error){Console.Error.WriteLine($"{DateTime.UtcNow:O} local-refresh; reason={error.GetType().Name}");}return;}
  refreshing=true;
  try{await Refresh(true);}
  catch(Exception error){Console.Error.WriteLine($"{DateTime.UtcNow:O} automatic-refresh; reason={error.GetType().Name}");if(!busy&&!closing){AlertText.Text="Les informations n'ont pas pu être actualisées. Les derniers états affichés sont à revérifier.";Alert.Visibility=Visibility.Visible;}}
  finally{refreshing=false;}
 }
 /// <summary>
 /// Reads a store snapshot off the UI thread, then queries every associated computer, rendering and
 /// maintaining mounts as each answer arrives. An answer is applied only if no newer refresh has
 /// started, shutdown has not begun, and the configuration revision still matches the snapshot; a
 /// background refresh is also dropped while an action is running. For example, if an action saves
 /// revision 8 while a background refresh holds revision 7, the final check finds 7 &lt; 8 and
 /// discards the stale results.
 /// </summary>
 private async Task Refresh(bool background=false){
  var generation=++refreshGeneration;
  var snapshot=await Task.Run(runtime.Store.Read);
  if(closing||generation!=refreshGeneration||(background&&busy)||(configuration.Revision>snapshot.Revision))return;
  configuration=snapshot;
  // Keeps the previous result for each computer that is still associated and gives a newly
  // associated one a placeholder, so additions and removals show at once.
  results=snapshot.Computers.Select(p=>results.FirstOrDefault(r=>r.Computer.Fingerprint==p.Fingerprint)??new PeerResult(p,[],"Vérification en cours…",DateTime.Now)).ToArray();
  RenderOwn();RenderOverview();
  var quickResults=await runtime.QueryComputers(snapshot,async result=>{
   if(closing||generation!=refreshGeneration||(background&&busy)||configuration.Revision!=snapshot.Revision)return;
   // Replaces this computer's entry and re-sorts by name, so rows keep a stable order when answers
   // arrive out of order.
   results=results.Where(r=>r.Computer.Fingerprint!=result.Computer.Fingerprint).Append(result).OrderBy(r=>r.Computer.Name).ToArray();
   // The check after MaintainMounts repeats the staleness test, because the await may have let
   // another refresh or action start.
   RenderOverview();await runtime.MaintainMounts(result);
   if(!closing&&generation==refreshGeneration&&(!background||!busy)&&configuration.Revision==snapshot.Revision)RenderOverview();
  });
  if(closing||generation!=refreshGeneration||(background&&(busy||snapshot.Revision<configuration.Revision)))return;
  // The complete array returned by QueryComputers replaces the one built incrementally.
  configuration=snapshot;results=quickResults;
  RenderOwn();RenderOverview();
  // A discovery error, when present, takes the status line in place of the count of computers that
  // answered without error.
  StatusText.Text=runtime.DiscoveryError??$"Actualisation automatique · {DateTime.Now:HH:mm:ss} · {results.Count(r=>r.Error==null)} PC associé(s) disponible(s).";
 }
 /// <summary>
 /// Reconciles novelty state and refreshes the computer rows. It rebuilds the detected list and the
 /// computer filter only when their content changed, restoring the selection by fingerprint or tag.
 /// Detected computers that are already associated are hidden, with fingerprints compared
 /// case-insensitively. It then re-renders received rows, prunes search results and updates the
 /// recovery notice for interrupted mounts.
 /// </summary>
 private void RenderOverview(){
  runtime.Novelties.Reconcile(configuration,results,runtime.Mounts);
  var labels=new ComputerLabels(configuration.Computers);
  ComputerRow.RefreshRows(computerRows,results,labels);
  var discovered=runtime.Discovered.Where(d=>!configuration.Computers.Any(c=>c.Fingerprint.Equals(d.Fingerprint,StringComparison.OrdinalIgnoreCase))).ToArray();
  var selectedDetected=DetectedList.SelectedItem as DiscoveredComputer;
  if(!DetectedList.Items.Cast<DiscoveredComputer>().Select(d=>(d.Name,d.Host,d.Fingerprint,d.PairingPort)).SequenceEqual(discovered.Select(d=>(d.Name,d.Host,d.Fingerprint,d.PairingPort))))
   {ReplaceRows(DetectedList,discovered);DetectedList.SelectedItem=DetectedList.Items.Cast<DiscoveredComputer>().FirstOrDefault(d=>d.Fingerprint==selectedDetected?.Fingerprint);}
  // updatingFilter stays set while the filter items are rebuilt, so FilterChanged neither
  // re-renders nor restarts the search in the middle of it.
  var filter=(PeerFilter.SelectedItem as ComboBoxItem)?.Tag as string;updatingFilter=true;
  var desiredFilter=configuration.Computers.Select(p=>(Name:labels.For(p),Tag:p.Fingerprint)).Prepend((Name:"Tous les ordinateurs",Tag:"")).ToArray();
  if(!PeerFilter.Items.Cast<ComboBoxItem>().Select(i=>((string)i.Content,(string?)i.Tag)).SequenceEqual(desiredFilter))
  {PeerFilter.Items.Clear();foreach(var(name,tag)in desiredFilter)PeerFilter.Items.Add(new ComboBoxItem{Content=name,Tag=tag});}
  // Falls back to the first item, tagged with an empty string for all computers, when the
  // previously filtered computer is no longer associated.
  PeerFilter.SelectedItem=PeerFilter.Items.Cast<ComboBoxItem>().FirstOrDefault(i=>(string?)i.Tag==filter)??PeerFilter.Items[0];updatingFilter=false;
  RenderReceived();PruneSearchResults();
  var mounts=runtime.Computers.Where(m=>m.Access.Interrupted).ToArray();RecoveryNotice.Visibility=mounts.Length>0?Visibility.Visible:Visibility.Collapsed;
  // The notice names at most three mounts. Five interrupted mounts show three names followed by a
  // count of 2 others, and the tooltip lists all names.
  if(mounts.Length>0){var names=mounts.Select(m=>$"« {labels.For(m.Computer)} » ({m.Access.Catalogue.Current.Folders.Count} dossier(s) dans le dernier état reçu)").ToArray();RecoveryNoticeText.Text="Une interruption a touché "+string.Join(", ",names.Take(3))+(names.Length>3?$" et {names.Length-3} autre(s) PC.":".");RecoveryNoticeText.ToolTip=string.Join(Environment.NewLine,names);}
  UpdateActions();
 }
 /// <summary>
 /// Swaps the ItemsSource, then restores the previous vertical offset at Loaded priority, once the
 /// new items are laid out.
 /// </summary>
 private static void ReplaceRows<T>(ListView list,T[] rows){var viewer=FindScrollViewer(list);var offset=viewer?.VerticalOffset??0;list.ItemsSource=rows;list.Dispatcher.BeginInvoke(()=>viewer?.ScrollToVerticalOffset(offset),DispatcherPriority.Loaded);}
 /// <summary>
 /// Builds one row per share with a grant summary. A share is marked suspended when its root
 /// identity no longer matches, and a share with no permissions says no PC is allowed. Otherwise
 /// the summary lists each computer label with read or modify. The list is left untouched when ids,
 /// names, roots and grants are unchanged, which keeps the selection and scroll position.
 /// </summary>
 private void RenderOwn(){
  var selected=(OwnList.SelectedItem as OwnRow)?.Share.Id;
  var labels=new ComputerLabels(configuration.Computers);
  var rows=configuration.Shares.Select(s=>new OwnRow(s,!ShareRootIdentity.IsCurrent(s.Root,s.RootIdentity)?"Suspendu : dossier à confirmer dans Propriétés":s.Permissions.Count==0?"Aucun PC autorisé":string.Join(" · ",s.Permissions.Select(p=>labels.ForFingerprint(p.Key)+" : "+(p.Value==ShareRight.Read?"Lecture":"Modification"))))).ToArray();
  if(OwnList.Items.Cast<OwnRow>().Select(r=>(r.Share.Id,r.Name,r.Root,r.Grants)).SequenceEqual(rows.Select(r=>(r.Share.Id,r.Name,r.Root,r.Grants))))return;
  ReplaceRows(OwnList,rows);OwnList.SelectedItem=OwnList.Items.Cast<OwnRow>().FirstOrDefault(r=>r.Share.Id==selected);
 }
 /// <summary>
 /// Builds rows from two sources: each share offered by a computer that answered without error, and
 /// each mount whose share is not among those rows. Rows from the second source cannot be opened;
 /// their status tells whether access was withdrawn (the computer answered) or must be rechecked.
 /// Rows are filtered by the selected computer, and the list is replaced only when they differ,
 /// restoring the selection by share id and fingerprint.
 /// </summary>
 private void RenderReceived(){
  anyListingWarning=runtime.Computers.Any(m=>m.Listings.HasAnyIncomplete);
  var selected=ReceivedList.SelectedItem as ReceivedRow;var filter=(PeerFilter.SelectedItem as ComboBoxItem)?.Tag as string;
  var rows=new List<ReceivedRow>();var labels=new ComputerLabels(configuration.Computers);
  foreach(var result in results.Where(r=>r.Error==null))foreach(var share in result.Shares){
   var mount=runtime.Find(result.Computer.Fingerprint,share.Id);
   // Status order: not mounted, then drive stopped, then failed, then interrupted, then
   // accessible.
   var status=mount==null?"Prêt à ouvrir":!mount.Running?"Lecteur arrêté · ouvrir pour les détails":mount.Failed?"Rétablissement automatique en cours":mount.Interrupted?"Accès rétabli · "+mount.FolderPath:"Accessible dans "+mount.FolderPath;
   var incomplete=mount?.Owner.Listings.HasIncomplete(share.Id)==true;
   if(incomplete)status="⚠ Liste peut être incomplète · "+status;
   rows.Add(new(result.Computer,share,true,status,false,labels.For(result.Computer),runtime.Novelties.HasNew(result.Computer.Fingerprint,share.Id,"\\"),runtime.Novelties.Status(result.Computer.Fingerprint,share.Id),incomplete));
  }
  foreach(var mount in runtime.Mounts)if(!rows.Any(r=>r.Computer.Fingerprint==mount.Computer.Fingerprint&&r.Share.Id==mount.Share.Id)){
   var current=results.FirstOrDefault(r=>r.Computer.Fingerprint==mount.Computer.Fingerprint);
   var reachable=current!=null&&current.Error==null;
   var incomplete=mount.Owner.Listings.HasIncomplete(mount.Share.Id);
   var status=reachable?"Accès retiré · "+mount.Drive:mount.Failed?"Connexion interrompue":"Accès à revérifier · "+mount.Drive;
   if(incomplete)status="⚠ Liste peut être incomplète · "+status;
   rows.Add(new(mount.Computer,mount.Share,false,status,reachable,labels.For(mount.Computer),false,"",incomplete));
  }
  var desired=rows.Where(r=>string.IsNullOrEmpty(filter)||r.Computer.Fingerprint==filter).ToArray();
  if(ReceivedList.Items.Cast<ReceivedRow>().SequenceEqual(desired))return;
  ReplaceRows(ReceivedList,desired);ReceivedList.SelectedItem=ReceivedList.Items.Cast<ReceivedRow>().FirstOrDefault(r=>r.Share.Id==selected?.Share.Id&&r.Computer.Fingerprint==selected.Computer.Fingerprint);
  UpdateActions();
 }
 /// <summary>
 /// Recomputes every action's enabled state from the current selections. It returns early while the
 /// window is not yet initialized.
 /// </summary>
 private void UpdateActions(){
  if(!IsInitialized)return;
  BrowseComputer.IsEnabled=ComputersList.SelectedItem is ComputerRow;
  var selectedComputer=ComputersList.SelectedItem as ComputerRow;
   CloseComputerDriveButton.IsEnabled=selectedComputer is not null&&runtime.Computers.Any(m=>m.Computer.Fingerprint.Equals(selectedComputer.Result.Computer.Fingerprint,StringComparison.OrdinalIgnoreCase));
  ForgetComputer.IsEnabled=ComputersList.SelectedItem is ComputerRow;
  PairDetectedButton.IsEnabled=DetectedList.SelectedItem is DiscoveredComputer;OwnResultButton.IsEnabled=OwnSearchList.SelectedItem is SearchRow;ReceivedResultButton.IsEnabled=ReceivedSearchList.SelectedItem is SearchRow;
  // Details use the search list while it is shown and the regular list otherwise, so either kind
  // of row qualifies.
  OwnDetailsButton.IsEnabled=DetailList(true).SelectedItem is OwnRow or SearchRow;
  ReceivedDetailsButton.IsEnabled=DetailList(false).SelectedItem is ReceivedRow or SearchRow;
  PropertiesButton.IsEnabled=RemoveButton.IsEnabled=OwnList.SelectedItem is OwnRow;
  var row=ReceivedList.SelectedItem as ReceivedRow;
  var mount=row==null?null:runtime.Find(row.Computer.Fingerprint,row.Share.Id);
  OpenButton.IsEnabled=row?.Allowed==true;
  MarkNoveltySeenButton.Visibility=ReceivedList.Visibility;
  // Marking as seen needs the received list to be visible and a selected row that is allowed and
  // has novelties.
  MarkNoveltySeenButton.IsEnabled=ReceivedList.Visibility==Visibility.Visible&&row is { Allowed:true,HasNew:true };
  NoveltyStatusText.Text=row?.NoveltyStatus??"";
  ListingWarningText.Visibility=row?.ListingIncomplete==true?Visibility.Visible:Visibility.Collapsed;
  DisconnectButton.IsEnabled=mount is not null;
 }
 /// <summary>
 /// May be raised off the UI thread, in which case it re-posts itself to the dispatcher. The app
 /// notification fires only on the change from no incomplete listing to some, and only while the
 /// window is hidden or minimized. Received rows are re-rendered every time.
 /// </summary>
 private void OnListingWarningChanged(string? fingerprint,Guid shareId,bool incomplete){
  if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(()=>OnListingWarningChanged(fingerprint,shareId,incomplete));return;}
  if(closing)return;
  var any=runtime.Computers.Any(m=>m.Listings.HasAnyIncomplete);
  if(any&&!anyListingWarning&&(!IsVisible||WindowState==WindowState.Minimized))((App)System.Windows.Application.Current).NotifyIncompleteListing();
  anyListingWarning=any;
  RenderReceived();
 }
 /// <summary>
 /// runtime is still null while InitializeComponent runs, so selection events raised then are
 /// ignored.
 /// </summary>
 private void SelectionChanged(object sender,SelectionChangedEventArgs e){if(runtime!=null)UpdateActions();}
 private void MarkNoveltySeen(object sender,RoutedEventArgs e){
  if(ReceivedList.Visibility!=Visibility.Visible||ReceivedList.SelectedItem is not ReceivedRow{Allowed:true}row)return;
  runtime.Novelties.MarkSeen(row.Computer.Fingerprint,row.Share.Id);
  RenderReceived();PruneSearchResults();
 }
 /// <summary>
 /// Also restarts the received search under the new filter when its box has text.
 /// </summary>
 private void FilterChanged(object sender,SelectionChangedEventArgs e){if(!updatingFilter&&runtime!=null){RenderReceived();ShowEmptyHint();if(ReceivedSearch.Text.Trim().Length>0)receivedSearchTask=Search(false);}}
 private void ShowComputers(object sender,RoutedEventArgs e)=>Navigate(0);private void ShowOwn(object sender,RoutedEventArgs e)=>Navigate(1);private void ShowReceived(object sender,RoutedEventArgs e)=>Navigate(2);
 private async void RefreshClick(object sender,RoutedEventArgs e)=>await Run("Actualisation…",()=>Refresh());
 private async void InviteComputerClick(object sender,RoutedEventArgs e)=>await Pair(null);
 private async void PairDetectedClick(object sender,RoutedEventArgs e){if(DetectedList.SelectedItem is DiscoveredComputer d)await Pair(d);}
 private async void PairDetectedRowClick(object sender,RoutedEventArgs e){
  if(sender is FrameworkElement{DataContext:DiscoveredComputer d}){DetectedList.SelectedItem=d;await Pair(d);e.Handled=true;}
 }
 private void OpenComputerRowClick(object sender,RoutedEventArgs e){
  if(sender is FrameworkElement{DataContext:ComputerRow row}){ComputersList.SelectedItem=row;BrowseComputerClick(sender,e);e.Handled=true;}
 }
 /// <summary>
 /// Selects the row before opening the menu, so the menu items act on that computer. Ignored while
 /// busy or closing.
 /// </summary>
 private void ComputerActionsClick(object sender,RoutedEventArgs e){
  if(busy||closing||sender is not Button button||button.DataContext is not ComputerRow row)return;
  ComputersList.SelectedItem=row;UpdateActions();
  computerActions.PlacementTarget=button;computerActions.Placement=PlacementMode.Bottom;
  computerActions.IsOpen=true;
  e.Handled=true;
 }
 /// <summary>
 /// Runs the pairing dialog inside Run. The success banner appears only for a complete outcome and
 /// names the paired computer, else the discovered one, else a generic label. A refresh follows
 /// whatever the outcome.
 /// </summary>
 private async Task Pair(DiscoveredComputer? discovered){
  if(busy||closing)return;
  AssociationSuccess.Dismiss();
  PairingOutcome? outcome=null;
  await Run("Association des ordinateurs…",()=>{var dialog=new PairingWindow(runtime,discovered){Owner=this};ExperienceTheme.Apply(dialog,darkAppearance);ShowPreparedDialog(dialog);outcome=dialog.Outcome;return Task.CompletedTask;});
  if(outcome?.Complete==true)AssociationSuccess.Present($"Association réussie avec « {outcome.Computer?.Name??discovered?.Name??"l'autre PC"} ». L'association seule ne donne aucun accès aux dossiers.");
  await AutomaticRefresh();
 }
 /// <summary>
 /// After confirmation, saves a configuration without the computer and without every share
 /// permission keyed by its fingerprint, compared case-insensitively, against the revision just
 /// read. Only after the save succeeds are novelties and searches reconciled and the computer's
 /// mounts disconnected off the UI thread.
 /// </summary>
 private async void ForgetComputerClick(object sender,RoutedEventArgs e){
  if(ComputersList.SelectedItem is not ComputerRow row)return;
  if(!ConfirmComputerAction(row.Name,ComputerAction.ForgetAssociation))return;
  await Run("Retrait de l'association…",async()=>{
   var current=runtime.Store.Read();var pin=row.Result.Computer.Fingerprint;
   var saved=await Task.Run(()=>runtime.Store.Save(current with{
    Computers=[.. current.Computers.Where(p=>!p.Fingerprint.Equals(pin,StringComparison.OrdinalIgnoreCase))],
    Shares=[.. current.Shares.Select(s=>s with{Permissions=s.Permissions.Where(p=>!p.Key.Equals(pin,StringComparison.OrdinalIgnoreCase)).ToDictionary(p=>p.Key,p=>p.Value)})]
   },current.Revision));
   configuration=saved;ReconcileAfterDissociation();
   await Task.Run(()=>{foreach(var mount in runtime.Computers.Where(m=>m.Computer.Fingerprint.Equals(pin,StringComparison.OrdinalIgnoreCase)))runtime.Disconnect(mount);});
   RenderOwn();StatusText.Text="Ordinateur dissocié. Ses droits ont été retirés de vos dossiers.";
  });
  await AutomaticRefresh();
 }
 /// <summary>
 /// Opens the selected computer's drive off the UI thread and launches Explorer at the drive root.
 /// The computer name goes to Run, so a failure alert can name it.
 /// </summary>
 private async void BrowseComputerClick(object sender,RoutedEventArgs e){
  if(ComputersList.SelectedItem is not ComputerRow selected)return;
  await Run("Ouverture des dossiers de l'ordinateur…",async()=>{
   var mount=await Task.Run(()=>runtime.OpenComputer(selected.Result.Computer));
   System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe")){ArgumentList={mount.Drive+"\\"},UseShellExecute=true});RenderReceived();
   StatusText.Text=$"Dossiers de « {selected.Name} » accessibles dans {mount.Drive}.";
  },selected.Name);
 }
 /// <summary>
 /// Walks up from the event source through visual parents, or logical parents for non-visual
 /// elements, and reports whether any ancestor is a Button. Double-click and Enter on a row's own
 /// buttons then do only the button's action.
 /// </summary>
 private static bool FromComputerButton(object source){for(DependencyObject? o=source as DependencyObject;o!=null;o=o is Visual?VisualTreeHelper.GetParent(o):LogicalTreeHelper.GetParent(o))if(o is Button)return true;return false;}
 private void ComputerDoubleClick(object sender,System.Windows.Input.MouseButtonEventArgs e){if(!busy&&!FromComputerButton(e.OriginalSource))BrowseComputerClick(sender,e);}
 private void ComputerKeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Enter&&!FromComputerButton(e.OriginalSource)){BrowseComputerClick(sender,e);e.Handled=true;}}
 private async void AddShare(object sender,RoutedEventArgs e){
  if(busy||closing)return;
  var selector=new FolderSelectionWindow{Owner=this};ExperienceTheme.Apply(selector,darkAppearance);
  // The folder picker runs with busy set. Cancelling it returns here; otherwise the properties
  // dialog opens for the chosen path.
  busy=true;try{if(selector.ShowDialog()!=true)return;}finally{busy=false;}
  await ShowProperties(null,selector.SelectedPath!);
 }
 private async void EditShare(object sender,RoutedEventArgs e){if(OwnList.SelectedItem is OwnRow row)await ShowProperties(row.Share.Id,null);}
 private void OwnDoubleClick(object sender,System.Windows.Input.MouseButtonEventArgs e){if(!busy)EditShare(sender,e);}
 /// <summary>
 /// Rereads the store through dialogPreparation, then opens the share dialog either for the share
 /// with the given id or for a path. A path equal to an existing root, ignoring case and trailing
 /// separators, edits that share. Any other path makes a new share with no permissions, named after
 /// the folder, or after the whole path for a drive root such as D:\ whose file name is empty.
 /// </summary>
 private async Task ShowProperties(Guid?id,string?path){
  await Run("Lecture des propriétés du dossier…",()=>dialogPreparation.Read(async()=>await Task.Run(runtime.Store.Read),snapshot=>{
   configuration=snapshot;
   LocalShare current;
   // Single throws if the share has disappeared meanwhile, and Run turns that into an alert.
   if(id is Guid key)current=configuration.Shares.Single(s=>s.Id==key);
   else{
    var existing=configuration.Shares.FirstOrDefault(s=>StringComparer.OrdinalIgnoreCase.Equals(Path.TrimEndingDirectorySeparator(s.Root),Path.TrimEndingDirectorySeparator(Path.GetFullPath(path!))));
    current=existing??new LocalShare(Guid.NewGuid(),Path.GetFileName(path!.TrimEnd('\\'))is{Length:>0}name?name:path!,path!,new Dictionary<string,ShareRight>());
   }
   var dialog=new ShareWindow(runtime.Store,configuration,current){Owner=this};ExperienceTheme.Apply(dialog,darkAppearance);
   if(ShowPreparedDialog(dialog)==true){configuration=runtime.Store.Read();RenderOwn();StatusText.Text="Partage enregistré. Les droits sont appliqués sur ce PC.";}else StatusText.Text="Propriétés fermées sans nouvel enregistrement.";
  }));
 }
 /// <summary>
 /// Asks for confirmation with busy set, then saves the configuration without this share against
 /// the current revision. Only the configuration changes.
 /// </summary>
 private async void RemoveShare(object sender,RoutedEventArgs e){if(OwnList.SelectedItem is not OwnRow row||busy||closing)return;busy=true;try{if(new StopShareWindow(row.Name,darkAppearance){Owner=this}.ShowDialog()!=true)return;}finally{busy=false;}
  await Run("Retrait du partage…",async()=>{var proposed=configuration with{Shares=configuration.Shares.Where(s=>s.Id!=row.Share.Id).ToArray()};configuration=await Task.Run(()=>runtime.Store.Save(proposed,configuration.Revision));RenderOwn();StatusText.Text="Partage arrêté. Les fichiers sont conservés sur ce PC.";});
 }
 private async void OpenShare(object sender,RoutedEventArgs e){var row=ReceivedList.SelectedItem as ReceivedRow;if(row==null||!row.Allowed)return;
  await Run("Ouverture du dossier distant…",async()=>{var mount=await Task.Run(()=>runtime.Open(row.Computer,row.Share));System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe")){ArgumentList={mount.FolderPath},UseShellExecute=true});RenderReceived();StatusText.Text=$"« {row.Name} » ouvert dans {mount.Drive} — {row.Right}.";},row.ComputerName,row.Name);
 }
 /// <summary>
 /// A double-click is ignored while busy. Enter below still calls OpenShare, but Run ignores it
 /// while busy.
 /// </summary>
 private void ReceivedDoubleClick(object sender,System.Windows.Input.MouseButtonEventArgs e){if(!busy)OpenShare(sender,e);}
 private void ReceivedKeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Enter){OpenShare(sender,e);e.Handled=true;}}
 /// <summary>
 /// Closes the whole drive of the computer that owns the selected received share, after the same
 /// confirmation as the computer menu.
 /// </summary>
 private async void DisconnectShare(object sender,RoutedEventArgs e){
  if(ReceivedList.SelectedItem is not ReceivedRow row||runtime.Find(row.Computer.Fingerprint,row.Share.Id) is not {} mount)return;
  await CloseComputerDrive(mount.Owner);
 }
 private async void CloseComputerDriveClick(object sender,RoutedEventArgs e){
  if(ComputersList.SelectedItem is not ComputerRow row)return;
  var mount=runtime.Computers.FirstOrDefault(m=>m.Computer.Fingerprint.Equals(row.Result.Computer.Fingerprint,StringComparison.OrdinalIgnoreCase));
  if(mount is not null)await CloseComputerDrive(mount);
 }
 /// <summary>
 /// Asks for confirmation using the computer's label, then disconnects off the UI thread.
 /// </summary>
 private async Task CloseComputerDrive(MountedComputer mount){
  var labels=new ComputerLabels(configuration.Computers);
  string name=labels.For(mount.Computer);
  if(!ConfirmComputerAction(name,ComputerAction.CloseDrive))return;
  await Run("Fermeture du lecteur…",async()=>{await Task.Run(()=>runtime.Disconnect(mount));RenderReceived();StatusText.Text="Lecteur fermé. Vous pouvez rouvrir l'ordinateur depuis Frérèche.";});
 }
 /// <summary>
 /// Closing only hides the window until Quit has set canClose. Any guided tour is ended either way.
 /// </summary>
 private void WindowClosing(object sender,System.ComponentModel.CancelEventArgs e){GuidedTour.End(TourExit.Skipped);if(canClose)return;e.Cancel=true;if(!closing)Hide();}
 private async void QuitClick(object sender,RoutedEventArgs e)=>await Quit();
 internal string RequestQuitFromInstaller(){return RequestQuitFromInstaller(false);}
 /// <summary>
 /// Answers the installer with "stopping" during shutdown. It answers "busy" while a non-tour
 /// action runs, or when a removal request meets one already pending; otherwise it answers
 /// "accepted". The quit is queued on the dispatcher. A removal skips the confirmation dialog, and
 /// a failure is logged and shown.
 /// </summary>
 internal string RequestQuitFromInstaller(bool forRemoval){
  if(closing)return"stopping";
  if(quitRequestPending)return forRemoval?"busy":"accepted";
  if(busy&&!GuidedTour.IsRunning)return"busy";
  quitRequestPending=true;
  Dispatcher.BeginInvoke(async()=>{try{await Quit(!forRemoval);}catch(Exception error){DiagnosticLog.Error(DiagnosticEvent.Shutdown,error);System.Windows.MessageBox.Show(this,"Frérèche n’a pas pu se fermer. Vos applications de documents restent ouvertes.\n\n"+error.Message,"Fermer Frérèche",MessageBoxButton.OK,MessageBoxImage.Information);}finally{quitRequestPending=false;}});
  return"accepted";}
 /// <summary>
 /// Ends any tour and yields at background priority so the tour's Run can release busy before the
 /// busy check. Shutdown order: stop the timers and update checks, stop activation, cancel and
 /// await searches, then dispose the runtime off the UI thread. A failure sets exit code 1. In
 /// every case canClose is set, the window closes, diagnostics get up to three seconds to flush and
 /// the application shuts down.
 /// </summary>
 internal async Task Quit(bool confirm=true){
  if(GuidedTour.IsRunning){GuidedTour.End(TourExit.Skipped);await Dispatcher.Yield(DispatcherPriority.Background);}
  if(busy||closing)return;
  if(confirm)RestoreWindow();
  busy=true;try{if(confirm&&new QuitConfirmationWindow(darkAppearance){Owner=this}.ShowDialog()!=true)return;}finally{busy=false;}
  App.RecordLifecycle("quit-confirmed; pid="+Environment.ProcessId);
  closing=true;timer.Stop();StopUpdateChecks();ContentArea.IsEnabled=false;RefreshButton.IsEnabled=false;
  DiagnosticEvents.Record("shutdown","started");StatusText.Text="Fermeture des connexions…";
  var shutdownPresentation=activity.Begin(StatusText.Text);
  int exit=0;
  try{
   await ((App)System.Windows.Application.Current).StopActivation();
   await StopSearches();
   await Task.Run(async()=>await runtime.DisposeAsync());
   DiagnosticEvents.Record("shutdown","ok");
  }catch(Exception error){exit=1;DiagnosticLog.Error(DiagnosticEvent.Shutdown,error);System.Windows.MessageBox.Show(this,"Certaines connexions n'ont pas pu être arrêtées proprement. Frérèche va se fermer. Vérifiez les documents restés ouverts.\n\n"+error.Message,"Fermeture de Frérèche",MessageBoxButton.OK,MessageBoxImage.Error);}
  finally{
   activity.Stop();await shutdownPresentation;canClose=true;Close();
   await DiagnosticEvents.StopAsync(TimeSpan.FromSeconds(3));
   System.Windows.Application.Current.Shutdown(exit);
  }
 }
 /// <summary>
 /// Created on first use.
 /// </summary>
 private UpdateCheckCoordinator UpdateChecks=>updateChecks??=CreateUpdateChecks();
 private UpdateCheckCoordinator CreateUpdateChecks(){
  // The check delegate cleans unused downloads once and reads the installed version, throwing if
  // it is unknown. It records the attempt time, asks for an update beyond the highest sequence
  // already seen, and records the answer in the preference store.
  var value=new UpdateCheckCoordinator(async token=>{var store=new UpdatePreferenceStore(runtime.Store.FilePath);if(!updateCacheChecked){UpdateDownloadCache.CleanUnused(store.DownloadDirectory);updateCacheChecked=true;}var currentVersion=DesktopRelease.ReadVersion(AppContext.BaseDirectory)??throw new InvalidDataException("Version installée inconnue.");store.Attempted(DateTimeOffset.UtcNow);using var check=new UpdateDownloadClient();var update=await check.Check(UpdateTrust.CreateVerifier(),currentVersion,store.Read().HighestSequence,token);store.Observe(update);return update;});
  value.Changed+=RefreshUpdateIndicator;
  return value;
 }
 /// <summary>
 /// Follows high-contrast changes so the update indicator stays legible. The first check is queued
 /// on the dispatcher instead of run inside the constructor.
 /// </summary>
 private void StartUpdateChecks(){updateTimer.Tick+=async(_,_)=>await CheckUpdatesAutomatically();SystemParameters.StaticPropertyChanged+=UpdateSystemAppearanceChanged;updateTimer.Start();RefreshUpdateIndicator();Dispatcher.BeginInvoke(async()=>await CheckUpdatesAutomatically());}
 /// <summary>
 /// Cancelling updateStopping aborts any check or reverification in flight.
 /// </summary>
 private void StopUpdateChecks(){updateTimer.Stop();SystemParameters.StaticPropertyChanged-=UpdateSystemAppearanceChanged;updateStopping.Cancel();updateChecks?.Dispose();}
 private void UpdateSystemAppearanceChanged(object? _,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName==nameof(SystemParameters.HighContrast))Dispatcher.InvokeAsync(RefreshUpdateIndicator);}
 private void RefreshUpdateIndicator(){if(closing)return;UpdateAvailabilityIndicator.Apply(ThemeButton,UpdateDot,"Réglages",updateChecks?.Available!=null);}
 /// <summary>
 /// The dialog runs inside Run, and installation starts only after Run returns, because
 /// InstallSelectedUpdate refuses to start while busy.
 /// </summary>
 private async Task ShowUpdates(VerifiedUpdate?available=null,bool confirmed=false){
  VerifiedDownload? selected=null;
  await Run("Mises à jour…",()=>{selected=ShowUpdateDialog(this,available,confirmed);return Task.CompletedTask;});
  if(selected!=null)await InstallSelectedUpdate(selected);
 }
 /// <summary>
 /// Switches the startup flow to manual, then opens the update dialog. Once that dialog exists, it
 /// owns the confirmation dialog. Returns the download the user chose, or null.
 /// </summary>
 private VerifiedDownload? ShowUpdateDialog(Window owner,VerifiedUpdate?available=null,bool confirmed=false){
  startupUpdate.EnterManualFlow();
  UpdatesWindow? dialog=null;
  var services=new UpdateWindowServices(new UpdateDownloadClient(),()=>DesktopRelease.ReadVersion(AppContext.BaseDirectory),UpdateTrust.CreateVerifier,version=>ShowPreparedDialog(new UpdateConfirmationWindow(darkAppearance,version,UpdateChecks.Available?.Notes){Owner=dialog??owner})==true,null,async token=>await UpdateChecks.Check(true,token),UpdateChecks.Invalidate);
  dialog=new UpdatesWindow(runtime.Store.FilePath,darkAppearance,available??UpdateChecks.Available,confirmed,services){Owner=owner};
  ShowPreparedDialog(dialog);
  return dialog.SelectedDownload;
 }
 /// <summary>
 /// Disposes the download on every path. It reverifies the download and rejects an expired
 /// catalogue, then starts the installer with this process id to wait for and quits without
 /// confirmation. An InvalidDataException invalidates the cached update state. A failure is
 /// recorded under verify or install, depending on how far it got.
 /// </summary>
 private async Task InstallSelectedUpdate(VerifiedDownload selected){
  using(selected){
  if(busy||closing)return;
  bool verified=false;
  try{
   busy=true;
   try{DiagnosticEvents.UpdateMetadata(DesktopRelease.ReadVersion(AppContext.BaseDirectory)??"unknown",selected.Release.Version);}catch{}
   DiagnosticEvents.Record("update-verify","started");
   await selected.Reverify(updateStopping.Token);
   if(selected.Release.ExpiresUtc<=DateTimeOffset.UtcNow)throw new InvalidDataException("Catalogue expiré.");
   DiagnosticEvents.Record("update-verify","ok");
   verified=true;
   DiagnosticEvents.Record("update-install","started");
   var info=new System.Diagnostics.ProcessStartInfo(selected.Path){UseShellExecute=true,Arguments="/UPDATE /WAITPID="+Environment.ProcessId,WorkingDirectory=Path.GetDirectoryName(selected.Path)!};
   using var process=System.Diagnostics.Process.Start(info)??throw new InvalidOperationException("Installateur non démarré.");
   DiagnosticEvents.Record("update-install","unconfirmed");
   // busy is cleared first, because Quit returns without doing anything while busy.
   busy=false;await Quit(confirm:false);
  }catch(Exception error){
   if(error is InvalidDataException)UpdateChecks.Invalidate();
   DiagnosticEvents.RecordFailure(verified?"update-install":"update-verify",error);
   if(!closing)new UpdateMessageWindow(darkAppearance,UpdatesWindow.SafeMessage(error)){Owner=this}.ShowDialog();
  }
  finally{DiagnosticEvents.UpdateMetadata("unknown","unknown");if(!closing)busy=false;}
  }}
 /// <summary>
 /// Expires cached state, runs an unforced check, lets the startup flow observe the first result,
 /// then may offer the update. Every exception except OutOfMemoryException is swallowed, so a timer
 /// tick never surfaces one.
 /// </summary>
 private async Task CheckUpdatesAutomatically(){
  if(closing)return;UpdateChecks.Expire();
  var initial=startupUpdate.TryBeginCheck();
  try{var known=await UpdateChecks.Check(false,updateStopping.Token);if(initial&&known!=null&&!closing)startupUpdate.Observe(known);if(!closing)await OfferStartupUpdate();}catch(Exception error)when(error is not OutOfMemoryException){}
 }
 /// <summary>
 /// Offers an update only when a startup offer is pending and the window is visible, active and
 /// idle, and owns no other window. With nothing available, the startup flow turns manual.
 /// Accepting opens the update dialog already confirmed.
 /// </summary>
 private async Task OfferStartupUpdate(){
  if(startupUpdate.Pending==null||busy||closing||!IsVisible||!IsActive||OwnedWindows.Count!=0)return;
  var available=UpdateChecks.Available;
  if(available==null){startupUpdate.EnterManualFlow();return;}
  startupUpdate.Observe(available);
  available=startupUpdate.TakeOffer();
  bool accepted=false;
  DiagnosticEvents.Record("update-offer","started");
  await Run("Mise à jour disponible…",()=>{accepted=ShowPreparedDialog(new UpdateConfirmationWindow(darkAppearance,available.Version,available.Notes){Owner=this})==true;return Task.CompletedTask;});
  DiagnosticEvents.Record("update-offer",accepted?"ok":"cancelled");
  if(accepted&&!closing)await ShowUpdates(available,true);
 }
 private void StopActivityOnRender(object? sender,EventArgs e)=>activity.Stop();
 /// <summary>
 /// Depth-first search of the visual tree that returns the first ScrollViewer, the element itself
 /// included, or null.
 /// </summary>
 internal static ScrollViewer? FindScrollViewer(DependencyObject parent){if(parent is ScrollViewer viewer)return viewer;for(int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++){var child=FindScrollViewer(VisualTreeHelper.GetChild(parent,i));if(child!=null)return child;}return null;}
}
