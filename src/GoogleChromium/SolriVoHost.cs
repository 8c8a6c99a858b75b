/*
 * Parses and validates the host's command line into HostOptions, which then derives the storage
 * paths and the single-instance mutex names, and provides RuntimeLease, a per-run directory held
 * by an exclusive lock file. Parse accepts one of two option sets: fixture mode, confined to a
 * specially named folder under the user temp directory, or user mode with optional update
 * readiness or a diagnostic output path. Fixture mode redirects app data under the fixture root.
 * User mode uses local app data and keeps an existing legacy WebView2 folder when one is present.
 * A lease is created first, and Bind later records the owning process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
namespace SolriVo;
/// <summary>Owns one host process: its WebView2 UDF and process-identity proof.</summary>
internal sealed class RuntimeLease:IDisposable{
    private readonly FileStream hostLock;
    internal string Directory{get;}
    private RuntimeLease(string directory,FileStream hostLock){Directory=directory;this.hostLock=hostLock;}
    /// <summary>
    /// The GUID makes each run directory unique. CreateNew fails if host.lock already exists, and
    /// FileShare.None keeps other openers out until Dispose.
    /// </summary>
    internal static RuntimeLease Create(string root){var d=System.IO.Path.Combine(root,"run-"+Guid.NewGuid().ToString("N"));System.IO.Directory.CreateDirectory(d);return new RuntimeLease(d,new FileStream(System.IO.Path.Combine(d,"host.lock"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None));}
    /// <summary>
    /// Writes two ASCII lines, the PID and the UTC start time in ticks. The pair narrows identity
    /// beyond the PID alone, which the OS can reuse.
    /// </summary>
    internal void Bind(Process process){var p=System.IO.Path.Combine(Directory,"owner.txt");System.IO.File.WriteAllText(p,process.Id.ToString(CultureInfo.InvariantCulture)+"\n"+ process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)+"\n",System.Text.Encoding.ASCII);}
    /// <summary>
    /// Releases only the lock file; the run directory and owner.txt stay on disk.
    /// </summary>
    public void Dispose()=>hostLock.Dispose();
}
/// <summary>Resolved startup options. User mode never creates fixture/evidence roots.</summary>
internal sealed class HostOptions{
    internal const string ProductVersion="1.061";
    internal const string RendererDocument="https://app.solrivo.local/index.html";
    internal bool Fixture{get;private init;}
    internal bool Smoke{get;private init;}
    internal bool UninstallMaintenance{get;private init;}
    internal string FixtureRoot{get;private init;}="";
    internal string Artifacts{get;private init;}="";
    internal string? UpdateReadyId{get;private init;}
    internal string? DiagnosticNumericOutput{get;private init;}
    internal bool ShowQuitWarning{get;set;}=true;
    internal static HostOptions ForUninstall()=>new(){UninstallMaintenance=true};
    internal static HostOptions Parse(string[] args){
        bool fixture=args.Contains("--fixture",StringComparer.Ordinal);
        string? readyId=Value(args,"--update-ready");
        // --update-ready must be the whole command line: exactly the flag plus a 32-digit hex GUID
        // ("N" format), so args.Length must be 2.
        if(args.Contains("--update-ready",StringComparer.Ordinal)&&(args.Length!=2||readyId==null||!Guid.TryParseExact(readyId,"N",out _)))throw new ArgumentException("Invalid update readiness option.");
        bool smoke=args.Contains("--smoke",StringComparer.Ordinal);
        string? root=Value(args,"--fixture-root"),artifacts=Value(args,"--artifacts");
        bool numeric=args.Contains("--diagnostic-numeric-output",StringComparer.Ordinal);string? numericPath=Value(args,"--diagnostic-numeric-output");
        if(numeric&&numericPath==null)throw new ArgumentException("The --diagnostic-numeric-output option requires a destination path.");
        // fixture and --fixture-root must appear together or not at all, and --smoke additionally
        // needs --artifacts.
        if(fixture!=(root!=null)||(smoke&&(!fixture||artifacts==null)))throw new ArgumentException("Fixture mode requires --fixture-root; --smoke also requires --artifacts.");
        if(!fixture&&(smoke||artifacts!=null))throw new ArgumentException("Smoke and artifact options are allowed only in fixture mode.");
        // Exact option-vector contract: --fixture-root and --artifacts are accepted only inside fixture mode.
        string[] allowed=fixture?new[]{"--fixture","--fixture-root","--smoke","--artifacts"}:new[]{"--diagnostic-numeric-output","--update-ready"};
        // An argument passes if it is an allowed flag for the current mode or is the value
        // following a value-taking option.
        if(args.Any(arg=>!allowed.Contains(arg,StringComparer.Ordinal)&&!IsValueOfKnownOption(args,arg)))throw new ArgumentException("An unsupported startup option was supplied.");
        // Appending the separator before the prefix test stops a sibling such as C:\Temp2 from
        // matching C:\Temp\. A root ending in a separator has an empty file name, so it fails the
        // name check.
        if(fixture){root=Path.GetFullPath(root!);if(!root.StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(root).StartsWith("SolriVoModernFixture-",StringComparison.Ordinal))throw new ArgumentException("The isolated fixture directory must be task-owned temporary storage.");Directory.CreateDirectory(root);if(artifacts!=null){artifacts=Path.GetFullPath(artifacts);if(!artifacts.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Fixture evidence must be written inside the isolated fixture directory.");}}
        // The diagnostic path is normalized and stored as a full path confined to the temp
        // directory.
        if(numericPath!=null){if(fixture||smoke)throw new ArgumentException("Diagnostic numeric output option cannot be combined with fixture or smoke modes.");var full=Path.GetFullPath(numericPath);if(!full.StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Diagnostic numeric output must be placed inside the user temporary directory.");numericPath=full;}
        return new(){Fixture=fixture,Smoke=smoke,FixtureRoot=root??"",Artifacts=artifacts??"",DiagnosticNumericOutput=numericPath,UpdateReadyId=readyId};
    }
    /// <summary>
    /// Returns the element after the first occurrence of name, or null when name is absent or is
    /// the last argument.
    /// </summary>
    private static string? Value(string[] args,string name){int i=Array.IndexOf(args,name);return i<0||i+1>=args.Length?null:args[i+1];}
    private static bool IsValueOfKnownOption(string[] args,string value){for(int i=0;i<args.Length-1;i++)if((args[i]=="--fixture-root"||args[i]=="--artifacts"||args[i]=="--diagnostic-numeric-output"||args[i]=="--update-ready")&&args[i+1]==value)return true;return false;}
    internal string AppDataRoot=>Fixture?Path.Combine(FixtureRoot,"localappdata"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SolriVo","DesktopModern");
    /// <summary>Reuse only an existing legacy WebView2 store; first install uses SolriVo storage.</summary>
    internal string WebViewData=>Fixture||!Directory.Exists(LegacyWebViewData)?Path.Combine(AppDataRoot,"WebView2"):LegacyWebViewData;
    private string LegacyWebViewData=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelvoNix","DesktopModern","WebView2");
    /// <summary>
    /// The version segment means a new ProductVersion points at a fresh cache folder.
    /// </summary>
    internal string EngineCache=>Path.Combine(AppDataRoot,"engine",ProductVersion);
    internal string[] MutexNames{get{if(!Fixture)return[InstanceLock.Name,InstanceLock.LegacyName];
      // The mutex name uses the first 20 hex characters (80 bits) of the SHA-256 of the UTF-8
      // fixture root. Runs on the same root share one mutex, and different roots get separate
      // mutexes.
      return ["Local\\SolriVoModernFixture-"+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(FixtureRoot))).Substring(0,20)];}}
}
