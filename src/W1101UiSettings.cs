/*
 * Keeps a copy of a discipline record as one revision, and handles the UI preferences: which
 * optional navigation entries are shown and whether online updates are requested, stored as an XML
 * file in the data folder. Controls and menu items register under a route name and are held
 * weakly; their visibility is applied again on each registration and after each successful save.
 * Installation helpers find the product root from the executable folder and read size-capped
 * marker files. The workstation role is read once from role files and cached under a lock.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Drawing;using System.Drawing.Printing;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Windows.Forms;using System.Xml.Linq;namespace SchiesssportManagerW{[Serializable] public sealed class W1101DisciplineRevisionSnapshot{public string DisciplineId{get;set;}
public int Revision{get;set;}

public DateTime EffectiveFrom{get;set;}

public DateTime SupersededAt{get;set;}

public string Code{get;set;}

public string Name{get;set;}

public string WeaponType{get;set;}

public string Caliber{get;set;}

public string Distance{get;set;}

public int SeriesCount{get;set;}

public int ShotsPerSeries{get;set;}

public decimal MaxPerShot{get;set;}

public string TimeText{get;set;}

public string Position{get;set;}

public string Target{get;set;}

public string Note{get;set;}

public string RuleVersion{get;set;}

public string SemanticHash{get;set;}

/// <summary>
/// Copies every field of the record. EffectiveFrom takes the record's ModifiedAt, and SupersededAt
/// is the local clock at the moment of capture.
/// </summary>
internal static W1101DisciplineRevisionSnapshot Capture(CustomDisciplineRecord value)
{
return new W1101DisciplineRevisionSnapshot{DisciplineId=value.DisciplineId,Revision=value.Revision,EffectiveFrom=value.ModifiedAt,SupersededAt=DateTime.Now,Code=value.Code,Name=value.Name,WeaponType=value.WeaponType,Caliber=value.Caliber,Distance=value.Distance,SeriesCount=value.SeriesCount,ShotsPerSeries=value.ShotsPerSeries,MaxPerShot=value.MaxPerShot,TimeText=value.TimeText,Position=value.Position,Target=value.Target,Note=value.Note,RuleVersion=value.RuleVersion,SemanticHash=value.SemanticHash};
}

/// <summary>
/// A shallow copy is enough because every member is a string, a number or a DateTime, so no mutable
/// state is shared.
/// </summary>
internal W1101DisciplineRevisionSnapshot Copy()
{
return (W1101DisciplineRevisionSnapshot)this.MemberwiseClone();
}
}
/// <summary>
/// The root element name must match the stored files; a different root makes XmlSerializer throw
/// InvalidOperationException, and Load then falls back to defaults.
/// </summary>
[Serializable] [System.Xml.Serialization.XmlRoot("WUiPreferences")]
 public sealed class W1101UiPreferenceData
{
public int SchemaVersion{get;set;}

public bool OnlineUpdatesRequested{get;set;}

public List<string> HiddenNavigation{get;set;}

/// <summary>
/// These defaults are also what Load returns when the file is missing, unreadable or of another
/// schema version.
/// </summary>
public W1101UiPreferenceData()
{
SchemaVersion=1;
OnlineUpdatesRequested=false;
HiddenNavigation=new List<string>();
}
}
internal static class W1101UiSettings
{
internal const string PreparedUpdateEndpoint="https://updates.example/w";
/// <summary>
/// Always false, so OnlineUpdateExecutionAllowed is false whatever is stored; the &amp;&amp;
/// short-circuits and Load is not even called.
/// </summary>
internal static bool OnlineUpdatesReleased
{
get
{
return false;
}
}

internal static bool OnlineUpdateExecutionAllowed
{
get
{
return W1101UiSettings.OnlineUpdatesReleased&&W1101UiSettings.Load().OnlineUpdatesRequested;
}
}

/// <summary>
/// Only these routes can be hidden. The order matters: Show builds the checklist in this order, and
/// its save handler maps checklist index i back to OptionalRoutes[i].
/// </summary>
private static readonly string[] OptionalRoutes=new[]{"mobile","external","development","catalog","free-disciplines","invitations","certificates","club-directory"};
/// <summary>
/// Weak references let registered controls be collected without being kept alive by this static
/// list.
/// </summary>
private static readonly List<W1101UiSettings.NavigationRegistration> Registrations=new List<W1101UiSettings.NavigationRegistration>();
private static string SettingsPath
{
get
{
return Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder),"w-ui-preferences.xml");
}
}

internal static void RegisterNavigation(Control control,string route)
{
W1101UiSettings.Register(control,route);
}

internal static void RegisterNavigation(ToolStripItem item,string route)
{
W1101UiSettings.Register(item,route);
}

private static void Register(object item,string route)
{
// A route outside OptionalRoutes is ignored silently, so that item is never hidden.
if(item==null||!OptionalRoutes.Contains(route,StringComparer.Ordinal))
{
return;
}

// Drops dead entries and any earlier registration of the same object, so registering again
// replaces its route instead of adding a duplicate.
W1101UiSettings.Registrations.RemoveAll(x=>!x.Item.IsAlive||object.ReferenceEquals(x.Item.Target,item));
W1101UiSettings.Registrations.Add(new W1101UiSettings.NavigationRegistration{Item=new WeakReference(item),Route=route});
// Reads the file again on each registration, so a newly created control starts out in its stored
// state.
W1101UiSettings.Apply(W1101UiSettings.Load());
}

internal static W1101UiPreferenceData Load()
{
string path=W1101UiSettings.SettingsPath;
if(!File.Exists(path))
{
return new W1101UiPreferenceData();
}
try
{
// DTDs are prohibited, there is no resolver and the document is capped at 65536 characters; a
// larger file raises XmlException, which is caught below.
using(var reader=System.Xml.XmlReader.Create(path,new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=65536}))
{
var serializer=new System.Xml.Serialization.XmlSerializer(typeof(W1101UiPreferenceData));
var value=(W1101UiPreferenceData)serializer.Deserialize(reader);
// Only schema version 1 is accepted; any other version yields defaults, which means nothing is
// hidden.
if(value==null||value.SchemaVersion!=1)
{
return new W1101UiPreferenceData();
}
// Removes unknown names and duplicates, for example ["mobile","foo","mobile"] becomes ["mobile"].
value.HiddenNavigation=(value.HiddenNavigation??new List<string>()).Where(x=>OptionalRoutes.Contains(x,StringComparer.Ordinal)).Distinct().ToList();
return value;
}
}
catch(InvalidOperationException)
{
// XmlSerializer reports bad content as InvalidOperationException. Every failure path returns
// defaults, so a broken file shows all entries.
return new W1101UiPreferenceData();
}
catch(System.Xml.XmlException)
{
return new W1101UiPreferenceData();
}
catch(IOException)
{
return new W1101UiPreferenceData();
}
catch(UnauthorizedAccessException)
{
return new W1101UiPreferenceData();
}
}

internal static void Save(W1101UiPreferenceData value)
{
if(value==null)
{
throw new ArgumentNullException("value");
}
// Normalizes the caller's object in place, so after the call it holds exactly what was written.
value.SchemaVersion=1;
value.HiddenNavigation=(value.HiddenNavigation??new List<string>()).Where(x=>OptionalRoutes.Contains(x,StringComparer.Ordinal)).Distinct().ToList();
string path=W1101UiSettings.SettingsPath;
Directory.CreateDirectory(Path.GetDirectoryName(path));
// Writes to a uniquely named temp file next to the target and swaps it in afterwards, so the
// settings file is never left half written.
string temporaryPath=path+"."+Guid.NewGuid().ToString("N")+".tmp";
try
{
using(var stream=new FileStream(temporaryPath,FileMode.CreateNew,FileAccess.Write,FileShare.None))
{
var serializer=new System.Xml.Serialization.XmlSerializer(typeof(W1101UiPreferenceData));
serializer.Serialize(stream,value);
// Flush(true) pushes the data to disk before the swap.
stream.Flush(true);
}
if(File.Exists(path))
{
File.Replace(temporaryPath,path,null);
}
else
{
File.Move(temporaryPath,path);
}
}
finally
{
// The temp file remains only if serializing or swapping failed; it is removed here while the
// exception still reaches the caller.
if(File.Exists(temporaryPath))
{
File.Delete(temporaryPath);
}
}
// Applied only after a successful write, so the visible UI matches the file.
W1101UiSettings.Apply(value);
}

/// <summary>
/// An entry may be a Control or a ToolStripItem; each kind is updated through its own visibility
/// property, and disposed targets are skipped.
/// </summary>
private static void Apply(W1101UiPreferenceData value)
{
W1101UiSettings.Registrations.RemoveAll(x=>!x.Item.IsAlive);
foreach(var registration in W1101UiSettings.Registrations)
{
bool visible=!value.HiddenNavigation.Contains(registration.Route,StringComparer.Ordinal);
var control=registration.Item.Target as Control;
if(control!=null&&!control.IsDisposed)
{
control.Visible=visible;
}
var item=registration.Item.Target as ToolStripItem;
if(item!=null&&!item.IsDisposed)
{
item.Available=visible;
}
}
}

/// <summary>
/// The dialog edits a loaded copy; nothing is stored until Save succeeds.
/// </summary>
internal static void Show(IWin32Window owner)
{
var preferences=W1101UiSettings.Load();
using(var form=new Form{Text=W1101Text.T("UiSettings"),StartPosition=FormStartPosition.CenterParent,Size=new Size(760,620),MinimumSize=new Size(600,470),AutoScaleMode=AutoScaleMode.Dpi})
{
var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(16),Tag="NO_LOCALIZE"};
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
layout.RowStyles.Add(new RowStyle(SizeType.Absolute,104));
layout.Controls.Add(new Label{Text=W1101Text.T("NavigationHint"),Dock=DockStyle.Fill,Tag="NO_LOCALIZE",AutoSize=false},0,0);
var choices=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true,Font=new Font("Segoe UI",11),Tag="NO_LOCALIZE"};
foreach(string route in W1101UiSettings.OptionalRoutes)
{
// Checked means visible, so a route is checked unless it is listed as hidden.
choices.Items.Add(W1101Text.T("Route."+route),!preferences.HiddenNavigation.Contains(route));
}
layout.Controls.Add(choices,0,1);
var online=new CheckBox{Text=W1101Text.T("OnlineUpdates"),Checked=preferences.OnlineUpdatesRequested,Dock=DockStyle.Fill,Tag="NO_LOCALIZE"};
layout.Controls.Add(online,0,2);
layout.Controls.Add(new Label{Text=W1101Text.T("UpdatesPrepared"),Dock=DockStyle.Fill,Tag="NO_LOCALIZE"},0,3);
var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=true,Tag="NO_LOCALIZE"};
var save=W1101UiSettings.NewButton("Save");
var cancel=W1101UiSettings.NewButton("Cancel");
var defaults=W1101UiSettings.NewButton("Defaults");
var showAll=W1101UiSettings.NewButton("ShowAll");
cancel.Click+=delegate(object o,EventArgs e){form.DialogResult=DialogResult.Cancel;form.Close();};
showAll.Click+=delegate(object o,EventArgs e){for(int i=0;i<choices.Items.Count;i++){choices.SetItemChecked(i,true);}};
// Unlike ShowAll, Defaults also clears the online update request.
defaults.Click+=delegate(object o,EventArgs e){for(int i=0;i<choices.Items.Count;i++){choices.SetItemChecked(i,true);}online.Checked=false;};
// Rebuilds the hidden list from the unchecked indices. If saving fails, a message is shown and the
// dialog stays open with the edits intact.
save.Click+=delegate(object o,EventArgs e){preferences.HiddenNavigation.Clear();for(int i=0;i<W1101UiSettings.OptionalRoutes.Length;i++){if(!choices.GetItemChecked(i)){preferences.HiddenNavigation.Add(W1101UiSettings.OptionalRoutes[i]);}}preferences.OnlineUpdatesRequested=online.Checked;try{W1101UiSettings.Save(preferences);form.DialogResult=DialogResult.OK;form.Close();}catch(Exception ex){MessageBox.Show(form,W1101Text.T("SaveFailed")+Environment.NewLine+ex.Message,form.Text,MessageBoxButtons.OK,MessageBoxIcon.Error);}};
actions.Controls.AddRange(new Control[]{save,cancel,defaults,showAll});
layout.Controls.Add(actions,0,4);
form.Controls.Add(layout);
// Escape triggers the cancel handler.
form.CancelButton=cancel;
W400ThemeManager.ShowDialogPrepared(form,owner);
}
}

internal static Button NewButton(string key)
{
return new Button{Text=W1101Text.T(key),AutoSize=true,MinimumSize=new Size(100,38),Tag="NO_LOCALIZE",Margin=new Padding(4)};
}

private sealed class NavigationRegistration
{
internal WeakReference Item;

internal string Route;
}
}
internal static class W1101Installation
{
internal static string ProductRoot
{
get
{
// Trailing separators are trimmed so that GetFileName returns the last folder name; for example
// ...\W\PROGRAMM\ resolves to ...\W.
string baseDir=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
if(string.Equals(Path.GetFileName(baseDir),"PROGRAMM",StringComparison.OrdinalIgnoreCase))
{
return Path.GetDirectoryName(baseDir);
}
// An A or B folder counts only if a sibling ROLLE folder exists; otherwise the fixed default path
// below is used.
if(string.Equals(Path.GetFileName(baseDir),"A",StringComparison.OrdinalIgnoreCase)||string.Equals(Path.GetFileName(baseDir),"B",StringComparison.OrdinalIgnoreCase))
{
string productRoot=Path.GetDirectoryName(baseDir);
if(Directory.Exists(Path.Combine(productRoot,"ROLLE")))
{
return productRoot;
}
}
return @"C:\DraleVex\W";
}
}

internal static string DataSubfolder
{
get
{
string marker=Path.Combine(W1101Installation.ProductRoot,"INSTALLATION","W-DATENPFAD.txt");
if(!File.Exists(marker))
{
return "DATEN";
}
// Files over 256 bytes are rejected. The strict UTF-8 decoder throws on invalid bytes, and the
// trimmed text must pass the identifier check.
if(new FileInfo(marker).Length>256)
{
throw new InvalidDataException("Der W-Datenpfad ist ungültig.");
}
return W1703DataSeparation.RequireCanonicalProfileIdentifier(File.ReadAllText(marker,new UTF8Encoding(false,true)).Trim(),"Datenpfad");
}
}

internal static string CompatibilityValue(string key,string fallback)
{
string marker=Path.Combine(W1101Installation.ProductRoot,"INSTALLATION","W-KOMPATIBILITAET.ini");
if(!File.Exists(marker))
{
return fallback;
}
if(new FileInfo(marker).Length>4096)
{
throw new InvalidDataException("Der W-Kompatibilitätsnachweis ist ungültig.");
}
// Needs exactly one line starting with "key=", matched by case and without trimming, so a line
// with leading spaces does not count; zero or repeated matches throw.
string[] values=File.ReadAllLines(marker,new UTF8Encoding(false,true)).Where(x=>x.StartsWith(key+"=",StringComparison.Ordinal)).Select(x=>x.Substring(key.Length+1)).ToArray();
if(values.Length!=1)
{
throw new InvalidDataException("Der W-Kompatibilitätsnachweis ist unvollständig.");
}
return W1703DataSeparation.RequireCanonicalProfileIdentifier(values[0],key);
}
}
internal static class W1703InstalledRole
{
internal const string RoleFileName="W-ROLLE.ini";
private static readonly object RoleGate=new object();
private static bool roleLoaded;
private static W1703WorkstationRole installedRole;
internal static W1703WorkstationRole Current
{
get
{
// The lock ensures the role files are read once even on concurrent first access. If ReadRole
// throws, roleLoaded stays false and the next access tries again.
lock(RoleGate)
{
if(!roleLoaded)
{
installedRole=ReadRole();
roleLoaded=true;
}
return installedRole;
}
}
}

private static W1703WorkstationRole ReadRole()
{
string baseDirectory=AppDomain.CurrentDomain.BaseDirectory;
// Three candidate paths are made full, deduplicated without regard to case, and only those that
// exist are read.
string[] roleFiles=new[]{Path.Combine(W1101Installation.ProductRoot,"ROLLE",RoleFileName),Path.Combine(baseDirectory,"ROLLE",RoleFileName),Path.Combine(baseDirectory,W1703InstalledRole.RoleFileName)}.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToArray();
W1703WorkstationRole? found=null;
foreach(string file in roleFiles)
{
FileInfo info=new FileInfo(file);
if(info.Length>4096)
{
throw new InvalidDataException("Die W-Rollendatei ist ungültig.");
}
// Lines are trimmed, and blank lines and lines starting with # are dropped before validation.
string[] lines=File.ReadAllLines(file,new UTF8Encoding(false,true)).Select(x=>x.Trim()).Where(x=>x.Length!=0&&!x.StartsWith("#",StringComparison.Ordinal)).ToArray();
// Each file needs exactly one format line and exactly one ROLLE= line.
if(lines.Count(x=>x=="FORMAT=FENRIDOR-W-ROLLE-1")!=1||lines.Count(x=>x.StartsWith("ROLLE=",StringComparison.Ordinal))!=1)
{
throw new InvalidDataException("Die gespeicherte W-Arbeitsplatzzuordnung ist ungültig.");
}
W1703WorkstationRole role;
if(lines.Contains("ROLLE=W1"))
{role=W1703WorkstationRole.W1;}
else if(lines.Contains("ROLLE=W2"))
{role=W1703WorkstationRole.W2;}
else
{throw new InvalidDataException("Die Arbeitsplatzrolle ist ungültig.");}
// All files must name the same role; if no file exists at all, the role is W1.
if(found.HasValue&&found.Value!=role)
{throw new InvalidDataException("Widersprüchliche W1-/W2-Einstellungen. Bitte die Arbeitsplatzzuordnung prüfen.");}
found=role;
}
return found??W1703WorkstationRole.W1;
}

internal static bool IsW1
{
get
{
return W1703InstalledRole.Current==W1703WorkstationRole.W1;
}
}

internal static bool IsW2
{
get
{
return W1703InstalledRole.Current==W1703WorkstationRole.W2;
}
}

internal static string FolderName
{
get
{
return W1703InstalledRole.IsW1?"W1":"W2";
}
}

/// <summary>
/// ReadRole only returns W1 or W2, so this check mainly forces the role to load early, where
/// invalid or conflicting files throw.
/// </summary>
internal static void Initialize()
{
if(W1703InstalledRole.Current!=W1703WorkstationRole.W1&&W1703InstalledRole.Current!=W1703WorkstationRole.W2)
{
throw new InvalidDataException("Die Arbeitsplatzrolle ist ungültig.");
}
}
}
}
