/*
 * Resolves a share-relative path under a root and holds an open handle on each ancestor directory,
 * refusing reparse points and non-directories. The leaf is then opened relative to its pinned
 * parent instead of by full path. Without an anchor handle the constructor walks the root's full
 * path from the volume root; with one, it walks only the relative components. When the path names
 * the anchor itself, Open reopens the root by path and accepts it only if its volume serial and
 * file index match the anchor.
 */
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
namespace Sysatia.Core;
/// <summary>Checked handles pin ancestors and closes the TOCTOU race during operations.</summary>
internal sealed class PathGuard:IDisposable{
 internal const uint DirectoryPinAccess=0xA0; // FILE_TRAVERSE|FILE_READ_ATTRIBUTES.
 readonly List<SafeFileHandle> ancestors=[];readonly SafeFileHandle? rootAnchor;readonly bool rootEntry;readonly string rootPath;internal string FullPath{get;}
 internal string LeafName{get;}
 /// <summary>
 /// With no pinned ancestors the parent is the root anchor, as for a single-component path under an
 /// anchor.
 /// </summary>
 internal SafeFileHandle ParentHandle=>ancestors.Count>0?ancestors[^1]:rootAnchor!;
 internal SafeFileHandle Open(uint access,FileShare share,uint disposition=3,uint attributes=0,bool directory=false)=>OpenWithResult(access,share,out _,disposition,attributes,directory,false);
 internal SafeFileHandle Open(uint access,FileShare share,out bool created,uint disposition=3,uint attributes=0,bool directory=false,bool asynchronous=false)=>OpenWithResult(access,share,out created,disposition,attributes,directory,asynchronous);
 SafeFileHandle OpenWithResult(uint access,FileShare share,out bool created,uint disposition,uint attributes,bool directory,bool asynchronous){
  if(rootEntry){
   // When the guarded path is the anchor itself, only the default disposition 3 is accepted.
   if(disposition!=3)throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
   using var sibling=new PathGuard(rootPath,"\\");
   var handle=sibling.Open(access,share,out created,disposition,attributes,directory,asynchronous);
   try{CheckLeaf(handle);var a=NativeFiles.Information(handle);var r=NativeFiles.Information(rootAnchor!);if(a.VolumeSerial!=r.VolumeSerial||a.IndexHigh!=r.IndexHigh||a.IndexLow!=r.IndexLow)throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);return handle;}
   catch{handle.Dispose();throw;}
  }
  return NativeFiles.OpenRelative(ParentHandle,LeafName,access,share,out created,disposition,attributes,directory,asynchronous);
 }
 internal PathGuard(string root,string path,SafeFileHandle? rootAnchor=null){
  rootPath=root;this.rootAnchor=rootAnchor;
  try{
   var parts=Parts(path);
   FullPath=parts.Length==0?root:Path.Combine([root,.. parts]);
   if(rootAnchor is not null){
    rootEntry=parts.Length==0;
    LeafName=parts.Length==0?Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)):parts[^1];
    // The anchor must have the directory flag (0x10) and must not have the reparse flag (0x400).
    if((NativeFiles.Information(rootAnchor).Attributes&0x410u)!=0x10u)throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
    // Pins every component except the last; Open opens the leaf itself later.
    for(var p=0;p<parts.Length-1;p++){var h=NativeFiles.OpenRelative(ParentHandle,parts[p],DirectoryPinAccess,FileShare.ReadWrite,3,0,false,false);ancestors.Add(h);var attr=(FileAttributes)NativeFiles.Information(h).Attributes;if((attr&FileAttributes.ReparsePoint)!=0||(attr&FileAttributes.Directory)==0)throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);}
   }else{
    // Example: root C:\Data and path \a\b.txt give components Data, a and b.txt, leaf b.txt, and
    // pinned handles for C:\, Data and a.
    var normalized=Path.GetFullPath(root);var base0=Path.GetPathRoot(normalized)!;var components=normalized[base0.Length..].Split(Path.DirectorySeparatorChar,StringSplitOptions.RemoveEmptyEntries).Concat(parts).ToArray();
    // A bare volume root with an empty path has no leaf name, so it is refused.
    if(components.Length==0)throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);
    LeafName=components[^1];var prefix=base0;var chain=components[..^1];
    for(var i=0;i<=chain.Length;i++){
     var h=i==0?NativeFiles.Open(prefix,DirectoryPinAccess,FileShare.ReadWrite,3,0):NativeFiles.OpenRelative(ancestors[^1],chain[i-1],DirectoryPinAccess,FileShare.ReadWrite,3,0,false,false);
     ancestors.Add(h);var a=(FileAttributes)NativeFiles.Information(h).Attributes;if((a&FileAttributes.ReparsePoint)!=0||(a&FileAttributes.Directory)==0)throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);if(i<chain.Length)prefix=Path.Combine(prefix,chain[i]);
    }
   }
  }catch{Dispose();throw;}
 }
 /// <summary>
 /// Refuses reparse points and files with more than one hard link.
 /// </summary>
 internal static void CheckLeaf(SafeFileHandle handle){var a=NativeFiles.Information(handle);if((a.Attributes&0x400u)!=0||a.Links>1)throw new Win32Exception(Win32Error.ERROR_ACCESS_DENIED);}
 /// <summary>The components of a share-relative path; a path the guard refuses throws 123.</summary>
 internal static string[] Parts(string path){
  if(path.Length>2048||path.Contains('/')||path.Contains(':')||path.IndexOf('\0')>=0)throw new Win32Exception(123);
  // Leading and repeated backslashes vanish, so \a\\b gives a and b, and a lone backslash gives no
  // parts.
  var parts=path.TrimStart('\\').Split('\\',StringSplitOptions.RemoveEmptyEntries);
  foreach(var part in parts)if(!ValidName(part))throw new Win32Exception(123);
  return parts;
 }
 internal static bool ValidName(string part)=>part is not("."or"..")&&!part.EndsWith('.')&&!part.EndsWith(' ')&&part.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!Reserved(part);
 internal static bool Reserved(string name)
 {
  // Only the text before the first dot counts, so con.txt and Nul.tar.gz are both reserved.
  var stem=name.Split('.')[0].ToUpperInvariant();
  return stem is"CON"or"PRN"or"AUX"or"NUL"or"CONIN$"or"CONOUT$"||
   stem.Length==4&&(stem.StartsWith("COM")||stem.StartsWith("LPT"))&&"123456789¹²³".Contains(stem[3]);
 }
 /// <summary>
 /// Handles close in reverse order of pinning, and the anchor passed in is left open.
 /// </summary>
 public void Dispose(){for(var i=ancestors.Count-1;i>=0;i--)ancestors[i].Dispose();ancestors.Clear();}
}
