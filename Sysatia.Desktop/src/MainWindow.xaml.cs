/*
 * Handles the window's appearance preference, row details, name search and external activation.
 * Search tracks each search task until it ends so shutdown can await it. SearchCore cancels the
 * previous search of the same panel, waits 300 ms after typing and streams progress into the
 * results list. A version number and a token turn callbacks of a superseded search into no-ops.
 * PruneSearchResults drops results whose share or computer is gone. Activation restores the
 * window, waits for any running action, then opens share properties for a given folder or starts
 * the guided tour the first time.
 */
using Sysatia.Core;
using Sysatia.Installation;
using Sysatia.Installation.Updates;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace Sysatia.Desktop;
public partial class MainWindow:Window{
 private bool darkAppearance;
 /// <summary>
 /// The dark preference is read and saved by the configuration file path.
 /// </summary>
 private void LoadAppearance(){darkAppearance=AppearancePreference.Read(runtime.Store.FilePath);ApplyAppearance();}
 private void ApplyAppearance(){ExperienceTheme.Apply(this,darkAppearance);RefreshUpdateIndicator();}
 /// <summary>
 /// Keeps the settings dialog's update badge in sync while it is open and unsubscribes when it
 /// closes. Choosing a download closes settings, and installation starts only after Run has
 /// released busy.
 /// </summary>
 private async void SettingsClick(object sender,RoutedEventArgs e){VerifiedDownload?selected=null;await Run("Réglages de Frérèche…",()=>{var dialog=new SettingsWindow(runtime.Store.FilePath,darkAppearance,SaveAppearance){Owner=this};void Refresh()=>dialog.SetUpdateAvailable(UpdateChecks.Available!=null);Refresh();UpdateChecks.Changed+=Refresh;dialog.UpdatesRequested+=()=>{selected=ShowUpdateDialog(dialog);if(selected!=null)dialog.Close();};try{ShowPreparedDialog(dialog);}finally{UpdateChecks.Changed-=Refresh;}return Task.CompletedTask;});
  if(selected!=null)await InstallSelectedUpdate(selected);}
 private void SaveAppearance(bool dark){AppearancePreference.Save(runtime.Store.FilePath,dark);darkAppearance=dark;ApplyAppearance();}
 private ListView DetailList(bool own)=>own?(OwnSearchList.Visibility==Visibility.Visible?OwnSearchList:OwnList):(ReceivedSearchList.Visibility==Visibility.Visible?ReceivedSearchList:ReceivedList);
 /// <summary>
 /// After the details dialog, focus goes back to the selected row's container, or to the list when
 /// no container exists.
 /// </summary>
 private async void ShowRowDetails(object sender,RoutedEventArgs e){if(busy||closing)return;var rowsList=DetailList(sender==OwnDetailsButton);var text=RowDetails.Describe(rowsList.SelectedItem);if(text==null)return;await Run("Consultation des détails…",()=>{ShowPreparedDialog(new RowDetailsWindow(text,darkAppearance){Owner=this});return Task.CompletedTask;});
  if(rowsList.SelectedItem is { } item&&rowsList.ItemContainerGenerator.ContainerFromItem(item) is ListViewItem container)container.Focus();else rowsList.Focus();}
 /// <summary>
 /// runtime is still null while InitializeComponent may raise TextChanged.
 /// </summary>
 private void OwnSearchChanged(object sender,TextChangedEventArgs e){if(runtime!=null)ownSearchTask=Search(true);}
 private void ReceivedSearchChanged(object sender,TextChangedEventArgs e){if(runtime!=null)receivedSearchTask=Search(false);}
 /// <summary>
 /// Reruns a nonempty search on the visible panel, without the typing delay, only when the previous
 /// one has finished and started more than 30 seconds ago. A search started at 10:00:00 is rerun by
 /// the first tick after 10:00:30.
 /// </summary>
 private void RefreshSearches(){if(busy||closing)return;
  if(page==1&&ownSearchTask.IsCompleted&&OwnSearch.Text.Trim().Length>0&&DateTime.UtcNow-ownSearchAt>TimeSpan.FromSeconds(30))ownSearchTask=Search(true,false);
  if(page==2&&receivedSearchTask.IsCompleted&&ReceivedSearch.Text.Trim().Length>0&&DateTime.UtcNow-receivedSearchAt>TimeSpan.FromSeconds(30))receivedSearchTask=Search(false,false);}
 /// <summary>
 /// The search is removed from searchJobs when it ends, whether it succeeded, failed or was
 /// cancelled.
 /// </summary>
 private Task Search(bool own,bool debounce=true){
  var search=SearchCore(own,debounce);
  searchJobs.Add(search);
  _=Finish(search);
  return search;}
 private async Task Finish(Task search){
  try{await search;}
  finally{searchJobs.Remove(search);}}
 private async Task SearchCore(bool own,bool debounce){
  var cancellation=new CancellationTokenSource();
  long version;
  // The version is incremented before the previous source is cancelled, so the old search's
  // callbacks are already stale even before they notice the cancellation.
  if(!own)version=++receivedSearchVersion;else version=++ownSearchVersion;
  var previous=own?ownSearchCancellation:receivedSearchCancellation;
  previous?.Cancel();
  if(own){ownSearchCancellation=cancellation;ownSearchAt=DateTime.UtcNow;}else{receivedSearchCancellation=cancellation;receivedSearchAt=DateTime.UtcNow;}
  bool Current()=>!closing&&!cancellation.IsCancellationRequested&&version==(own?ownSearchVersion:receivedSearchVersion);
  var entry=own?OwnSearch:ReceivedSearch;var list=own?OwnSearchList:ReceivedSearchList;var rowsList=own?OwnList:ReceivedList;var status=own?OwnSearchStatus:ReceivedSearchStatus;var action=own?OwnResultButton:ReceivedResultButton;
  var query=entry.Text.Trim();
  try{
   // An empty query shows the regular list and its buttons, and any text swaps in the results
   // list.
   list.Visibility=action.Visibility=query.Length==0?Visibility.Collapsed:Visibility.Visible;rowsList.Visibility=query.Length==0?Visibility.Visible:Visibility.Collapsed;
   if(own)PropertiesButton.Visibility=RemoveButton.Visibility=query.Length==0?Visibility.Visible:Visibility.Collapsed;else OpenButton.Visibility=query.Length==0?Visibility.Visible:Visibility.Collapsed;
   // A typed search clears old results at once. Periodic reruns keep them visible until the new
   // results arrive.
   if(debounce)list.ItemsSource=Array.Empty<SearchRow>();
   UpdateActions();
   if(query.Length==0){status.Text=own?"Noms des dossiers et fichiers partagés par ce PC uniquement.":"Noms des dossiers et fichiers autorisés des autres PC uniquement.";return;}
   status.Text=own?"Recherche dans les dossiers partagés par ce PC…":"Recherche dans les dossiers autorisés des autres PC…";
   // Each keystroke cancels the pending delay, so only the query left after a 300 ms pause
   // actually runs.
   if(debounce)await Task.Delay(300,cancellation.Token);
   var filter=(PeerFilter.SelectedItem as ComboBoxItem)?.Tag as string;
   var targets=results.Where(r=>string.IsNullOrEmpty(filter)||r.Computer.Fingerprint==filter).ToArray();
   SearchUpdate? lastProgress=null;
   await ShareSearch.Run(runtime,own,query,targets,update=>{
    if(!Current())return;
    // Periodic reruns ignore intermediate progress and apply only the final update. When a share
    // is reported failed mid-run, its rows are removed at once.
    if(!debounce&&!update.Finished){
     if(update.Invalidation is { } failed){
      var current=list.Items.Cast<SearchRow>().ToArray();var kept=current.Where(r=>r.ShareId!=failed.ShareId||r.Computer?.Fingerprint is not {} pin||!pin.Equals(failed.Fingerprint,StringComparison.OrdinalIgnoreCase)).ToArray();
      if(kept.Length!=current.Length){var priorSelection=list.SelectedItem as SearchRow;ReplaceRows(list,kept);list.SelectedItem=kept.FirstOrDefault(r=>r.ShareId==priorSelection?.ShareId&&r.Computer?.Fingerprint==priorSelection?.Computer?.Fingerprint&&r.RelativePath==priorSelection?.RelativePath);status.Text="Recherche incomplète · un partage n'est plus disponible.";UpdateActions();}}
     return;}
    // Skips a progress update identical to the last one, so the list is not rebuilt needlessly.
    if(!update.Finished&&lastProgress is not null&&lastProgress.Incomplete==update.Incomplete&&lastProgress.Rows.SequenceEqual(update.Rows))return;
    lastProgress=update;
    var selected=list.SelectedItem as SearchRow;var labels=new ComputerLabels(configuration.Computers);
    ReplaceRows(list,update.Rows.Select(r=>r.Computer is {}c?r with{OwnerName=labels.For(c),HasNew=runtime.Novelties.HasNew(c.Fingerprint,r.ShareId,r.RelativePath)}:r).ToArray());
    list.SelectedItem=list.Items.Cast<SearchRow>().FirstOrDefault(r=>r.ShareId==selected?.ShareId&&r.Computer?.Fingerprint==selected?.Computer?.Fingerprint&&r.RelativePath==selected?.RelativePath);
    var count=update.Rows.Length;status.Text=(count==0?"Aucun résultat":$"{count} résultat(s)")+(update.Finished?(update.Incomplete?" · Recherche incomplète : PC indisponible, accès retiré ou limite atteinte. Précisez le nom.":" · Recherche terminée."):" · Recherche en cours…");UpdateActions();
   },cancellation.Token);
  }catch(OperationCanceledException){}catch(Exception x){Console.Error.WriteLine($"{DateTime.UtcNow:O} name-search; reason={x.GetType().Name}");if(Current())status.Text="Recherche incomplète. Les dossiers n'ont pas tous pu être consultés.";}
  finally{cancellation.Dispose();if(own&&ownSearchCancellation==cancellation)ownSearchCancellation=null;if(!own&&receivedSearchCancellation==cancellation)receivedSearchCancellation=null;}
 }
 /// <summary>
 /// Keeps own results only while their share id and root still exist. Keeps received results only
 /// while the computer is associated and answered with that share, and refreshes their labels and
 /// novelty flags. Any removal cancels the panel's running search, so it cannot add the rows back.
 /// </summary>
 private void PruneSearchResults(){
  var myRows=OwnSearchList.Items.Cast<SearchRow>().Where(r=>configuration.Shares.Any(s=>s.Id==r.ShareId&&s.Root==r.OwnShare?.Root)).ToArray();
  if(myRows.Length!=OwnSearchList.Items.Count){ReplaceRows(OwnSearchList,myRows);OwnSearchStatus.Text="Partages modifiés · les résultats retirés ont été masqués.";ownSearchCancellation?.Cancel();}
  var rows=ReceivedSearchList.Items.Cast<SearchRow>().ToArray();
  var labels=new ComputerLabels(configuration.Computers);
  var kept=rows.Where(r=>r.Computer is {}computer&&configuration.Computers.Any(c=>c.Fingerprint.Equals(computer.Fingerprint,StringComparison.OrdinalIgnoreCase))&&results.Any(p=>p.Error==null&&p.Computer.Fingerprint==computer.Fingerprint&&p.Shares.Any(s=>s.Id==r.ShareId))).Select(r=>r.Computer is null?r:r with{OwnerName=labels.For(r.Computer),HasNew=runtime.Novelties.HasNew(r.Computer.Fingerprint,r.ShareId,r.RelativePath)}).ToArray();
  if(!rows.SequenceEqual(kept)){
   var selected=ReceivedSearchList.SelectedItem as SearchRow;
   ReplaceRows(ReceivedSearchList,kept);
   ReceivedSearchList.SelectedItem=kept.FirstOrDefault(r=>r.ShareId==selected?.ShareId&&r.Computer?.Fingerprint==selected?.Computer?.Fingerprint&&r.RelativePath==selected?.RelativePath);
   if(kept.Length!=rows.Length){ReceivedSearchStatus.Text="Recherche incomplète · des accès ne sont plus disponibles.";receivedSearchCancellation?.Cancel();}
  }
 }
 /// <summary>
 /// After a dissociation, the received search is cancelled unconditionally before pruning.
 /// </summary>
 private void ReconcileAfterDissociation(){runtime.Novelties.Reconcile(configuration,results,runtime.Mounts);receivedSearchCancellation?.Cancel();PruneSearchResults();}
 /// <summary>
 /// Own results resolve against the share's current root and fail if it is no longer shared. Remote
 /// results mount the share first. The resolved path opens with its default application.
 /// </summary>
 private async void OpenSearchResult(object sender,RoutedEventArgs e){var row=(page==1?OwnSearchList:ReceivedSearchList).SelectedItem as SearchRow;if(row==null)return;
  await Run("Ouverture du résultat…",async()=>{var local=row.OwnShare;string path;
   if(local!=null){var current=runtime.Store.Read().Shares.SingleOrDefault(s=>s.Id==local.Id&&s.Root==local.Root)??throw new IOException("Ce dossier n'est plus partagé par ce PC.");path=NameSearch.Resolve(current.Root,row.RelativePath);}
   else if(row.Computer!=null&&row.RemoteShare!=null){var mounted=await Task.Run(()=>runtime.Open(row.Computer,row.RemoteShare));path=NameSearch.Resolve(mounted.FolderPath,row.RelativePath);}else return;
   System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=true});StatusText.Text="Résultat ouvert : "+row.Name;},row.OwnShare==null?row.OwnerName:null,row.Name);}
 private void SearchKeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Enter){OpenSearchResult(sender,e);e.Handled=true;}}
 /// <summary>
 /// Cancels both searches and waits for every tracked search to finish.
 /// </summary>
 private async Task StopSearches(){
  ownSearchCancellation?.Cancel();receivedSearchCancellation?.Cancel();
  await Task.WhenAll(searchJobs.ToArray());}
 /// <summary>
 /// A folder argument suppresses the automatic tour and closes help. Without one, open help or the
 /// current tour step regains focus.
 /// </summary>
 internal void PrepareExternalActivation(string?folder){if(closing)return;RestoreWindow();
  if(folder!=null){automaticTourSuppressed=true;GuidedTour.End(TourExit.Interrupted);activeHelp?.Close();return;}
  if(activeHelp!=null){activeHelp.Activate();return;}
  GuidedTour.FocusCurrent();
 }
 internal void RestoreWindow(){Show();if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;Activate();}
 /// <summary>
 /// Polls every 100 ms until no action is running, honouring cancellation. A folder is normalized
 /// and validated as a new root before the own-shares view opens its properties. Without a folder,
 /// the tour starts unless it was already seen or suppressed.
 /// </summary>
 internal async Task ActivateRequest(string? folder,CancellationToken cancellation){
  RestoreWindow();
  while(busy&&!closing)await Task.Delay(100,cancellation);
  cancellation.ThrowIfCancellationRequested();
  if(closing)return;
  if(folder is not null){automaticTourSuppressed=true;var normalized=DesktopArguments.NormalizeFolder(folder);ConfigurationStore.ValidateNewRoot(normalized);Navigate(1);await ShowProperties(null,normalized);return;}
  if(!automaticTourSuppressed&&!TourProgress.WasSeen(runtime.Store.FilePath))await ShowTour();
 }
 /// <summary>
 /// activeHelp is set only while help is shown, so an activation can bring it forward.
 /// </summary>
 private async void TourClick(object sender,RoutedEventArgs e){var requested=false;await Run("Aide de Frérèche…",()=>{var dialog=new HelpWindow(darkAppearance){Owner=this};activeHelp=dialog;try{ShowPreparedDialog(dialog);requested=dialog.TourRequested;}finally{activeHelp=null;}return Task.CompletedTask;});if(requested)await ShowTour();}
 /// <summary>
 /// Hides and disables the real surface during the tour, then restores it and the previous focus.
 /// The tour is marked seen unless it was interrupted.
 /// </summary>
 private async Task ShowTour(){await Run("Découverte de Frérèche…",async()=>{var previousFocus=Keyboard.FocusedElement;ActualSurface.IsEnabled=false;ActualSurface.Visibility=Visibility.Hidden;activity.Stop();try{if(await GuidedTour.Begin()!=TourExit.Interrupted)TourProgress.MarkSeen(runtime.Store.FilePath);StatusText.Text="La visite reste accessible depuis Aide et visite.";}finally{GuidedTour.End(TourExit.Interrupted);ActualSurface.Visibility=Visibility.Visible;ActualSurface.IsEnabled=true;if(previousFocus!=null)Keyboard.Focus(previousFocus);}});}
}
