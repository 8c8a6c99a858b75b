/*
 * Replaces the per-user installed executable with a signed update, using two processes. The
 * running app verifies the signed envelope and candidate, then stages copies of the candidate and
 * of itself (as the runner) in a fresh GUID folder with a job file. It starts the runner with
 * --update-stage and waits for a named prepared event. The runner verifies everything again,
 * signals prepared, waits for its parent to exit, takes the instance lock and swaps files through
 * UpdateFileTransaction. It then starts the new executable and waits for SignalReady; on failure
 * it rolls back and may restart the previous version.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;

namespace SolriVo;
/// <summary>
/// Swaps a verified candidate into the install path. The replaced executable and install marker are
/// kept in the stage directory so Rollback can put them back. Hashes are compared as ordinal
/// strings against Convert.ToHexString output, so oldHash and newHash must be uppercase hex to
/// match.
/// </summary>
internal sealed class UpdateFileTransaction
{
    private readonly string destination,installMarker,candidate,directory,oldHash,newHash;
    public UpdateFileTransaction(string executable,string installMarker,string candidate,string directory,string oldHash,string newHash){destination=executable;this.installMarker=installMarker;this.candidate=candidate;this.directory=directory;this.oldHash=oldHash;this.newHash=newHash;}
    private string Previous=>Path.Combine(directory,"previous.exe");private string PreviousMarker=>Path.Combine(directory,"previous-install.json");internal bool Replaced{get;private set;}
    private static string Hash(string path){using Stream input=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(input));}
    /// <summary>
    /// Both hashes are checked just before replacing, and an existing recovery pair aborts the swap
    /// rather than overwrite an earlier recovery. The marker copy comes first so it can be
    /// restored. Replaced is set before the new marker is written, so a failed marker write still
    /// leads to Rollback.
    /// </summary>
    internal void Apply(string version){foreach(string path in new[]{destination,installMarker,candidate,directory})InstallPaths.RefuseLinks(path);if(Hash(destination)!=oldHash||Hash(candidate)!=newHash)throw new IOException("Update files changed before replacement.");if(File.Exists(Previous)||File.Exists(PreviousMarker))throw new IOException("Update recovery files already exist. They were retained.");File.Copy(installMarker,PreviousMarker);File.Replace(candidate,destination,Previous);Replaced=true;File.WriteAllText(installMarker,JsonSerializer.Serialize(new{product="SolriVoDesktop",version,sha256=newHash}),new UTF8Encoding(false));}
    /// <summary>
    /// Does nothing unless Apply got as far as the swap. File.Replace moves previous.exe back and
    /// parks the new binary as failed-candidate.exe. Replaced is cleared only after the restored
    /// hash matches, so a throw here leaves it true.
    /// </summary>
    internal void Rollback(){if(!Replaced)return;foreach(string path in new[]{destination,installMarker,Previous,PreviousMarker})InstallPaths.RefuseLinks(path);if(Hash(destination)!=newHash||Hash(Previous)!=oldHash)throw new IOException("Update files changed during recovery; predecessor retained.");File.Replace(Previous,destination,Path.Combine(directory,"failed-candidate.exe"));File.Copy(PreviousMarker,installMarker,true);if(Hash(destination)!=oldHash)throw new IOException("Predecessor verification failed; recovery files retained.");Replaced=false;}
}
internal static class UpdateHandoff
{
    /// <summary>
    /// Each update stages into its own GUID-named subfolder under this per-user directory.
    /// </summary>
    internal static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SolriVo","DesktopModern","updates");
    internal static string Hash(string path){using Stream input=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(input));}
    /// <summary>
    /// Returns the runner process once it has signalled prepared. The caller owns it, and the
    /// runner then waits up to two minutes for this process to exit.
    /// </summary>
    internal static async Task<Process> PrepareAsync(string candidate,byte[] envelope,CancellationToken token,byte[]? buildRecord=null)
    {
        if(Environment.ProcessPath is null||!InstallPaths.Same(Environment.ProcessPath,InstallPaths.Executable))throw new InvalidOperationException("Install SolriVo for this user before using in-app installation.");
        DesktopInstaller.VerifyOwnedInstall();
        // The candidate is verified before copying and again after copying, since the staged file
        // is what the runner installs.
        DesktopRelease release=UpdateChannel.VerifyEnvelope(envelope,UpdateChannel.TrustedKeys);UpdateChannel.VerifyBuildRecord(release,buildRecord);VerifyCandidate(candidate,release);
        string id=Guid.NewGuid().ToString("N");string stage=Path.Combine(Root,id);InstallPaths.RefuseLinks(stage);Directory.CreateDirectory(stage);
        // The runner is a copy of the current executable, so it can keep running while the
        // installed file is replaced. Its hash must match the installed one.
        string stagedCandidate=Path.Combine(stage,"candidate.exe");string runner=Path.Combine(stage,"runner.exe");File.Copy(candidate,stagedCandidate);VerifyCandidate(stagedCandidate,release);File.Copy(InstallPaths.Executable,runner);string oldHash=Hash(InstallPaths.Executable);if(Hash(runner)!=oldHash)throw new IOException("The update runner failed integrity verification.");
        // The job records the parent PID, the old hash and the raw envelope so the runner verifies
        // the release itself rather than trusting this process.
        File.WriteAllText(Path.Combine(stage,"job.json"),JsonSerializer.Serialize(new Job(Environment.ProcessId,oldHash,"candidate.exe",Convert.ToBase64String(envelope))),new UTF8Encoding(false));
        // A retained rehearsal receipt stays adjacent to the immutable envelope; the final updater re-checks the signed chain before replacement.
        if(buildRecord!=null)File.WriteAllBytes(Path.Combine(stage,"build-record.json"),buildRecord);
        using EventWaitHandle prepared=new(false,EventResetMode.ManualReset,PreparedEvent(id));
        // The prepared event is created before the child starts, so the runner's OpenExisting
        // finds it.
        var start=new ProcessStartInfo(runner){UseShellExecute=false,CreateNoWindow=true};start.ArgumentList.Add("--update-stage");start.ArgumentList.Add(id);
        var child=Process.Start(start)
            ?? throw new IOException("The update runner could not start.");
        // Polls every 100 ms for up to 20 seconds. If the runner exits, the deadline passes or
        // cancellation is requested, the runner is killed and the current app keeps running.
        DateTime deadline=DateTime.UtcNow.AddSeconds(20);
        while(!prepared.WaitOne(0))
        {
            if(child.HasExited||DateTime.UtcNow>=deadline||token.IsCancellationRequested){if(!child.HasExited)child.Kill();child.Dispose();throw new IOException("The update runner was not ready. The current application was kept open.");}
            await Task.Delay(100);
        }
        return child;
    }
    /// <summary>
    /// Set only by RunStage's failure path after the old executable was launched. HandleCommand
    /// reads it to choose the failure text.
    /// </summary>
    internal static bool PreviousRestarted { get; private set; }
    /// <summary>
    /// After a swap, rolling back is itself the reason to restart. Otherwise the restart depends on
    /// the callback: if Apply failed its hash check, Replaced is false and the callback compares
    /// the install with the old hash, so a match gives true.
    /// </summary>
    internal static bool PreviousAppNeedsRestart(UpdateFileTransaction transaction,Func<bool> previousIsInstalled)
    {
        if(transaction.Replaced){transaction.Rollback();return true;}
        return previousIsInstalled();
    }
    internal static string FailureMessage(bool restarted)
    {
        const string state="The previous version and recovery files were retained. ";
        return restarted
            ?"SolriVo could not finish the update. "+state+"The previous version was started again. "
            :"SolriVo could not finish the update. "+state+"The previous app could not be restarted automatically. Close any program locking SolriVo, then open SolriVo again. ";
    }
    /// <summary>
    /// Returns false for any other arguments so normal startup continues. Only the listed exception
    /// types become a warning box and exit code 1; others propagate.
    /// </summary>
    internal static bool HandleCommand(string[] args)
    {
        if(args.Length==0||args[0]!="--update-stage")return false;
        try
        {
            // Format "N" requires exactly 32 hex digits, so the id cannot carry path separators
            // into Root.
            if(args.Length!=2||!Guid.TryParseExact(args[1],"N",out _))throw new IOException("Invalid update runner request.");
            RunStage(args[1]);
        }
        catch(Exception exception) when(exception is InvalidDataException or IOException or InvalidOperationException or UnauthorizedAccessException or System.Text.Json.JsonException or CryptographicException or FormatException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            System.Windows.MessageBox.Show(FailureMessage(PreviousRestarted)+exception.Message,"SolriVo update",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);
            Environment.ExitCode=1;
        }
        return true;
    }
    private static void RunStage(string id)
    {
        string stage=Path.Combine(Root,id),runner=Path.Combine(stage,"runner.exe"),candidate=Path.Combine(stage,"candidate.exe");
        InstallPaths.RefuseLinks(stage);InstallPaths.RefuseLinks(InstallPaths.Executable);
        // Only the staged runner copy may run a stage.
        if(Environment.ProcessPath is null||!InstallPaths.Same(Environment.ProcessPath,runner))throw new IOException("Update runner path mismatch.");
        string jobPath=Path.Combine(stage,"job.json");InstallPaths.RefuseLinks(jobPath);
        // Size is capped at 64 KiB before the file is read.
        if(new FileInfo(jobPath).Length>64L*1024L)throw new IOException("Update job is too large.");
        Job job=JsonSerializer.Deserialize<Job>(File.ReadAllText(jobPath))??throw new IOException("Update job is missing.");
        if(job.Candidate!="candidate.exe")throw new IOException("Invalid update artifact name.");
        // The envelope is verified again from the job bytes using the trusted keys.
        DesktopRelease release=UpdateChannel.VerifyEnvelope(Convert.FromBase64String(job.Envelope),UpdateChannel.TrustedKeys);
        // Recheck the receipt after rebuilding the envelope so a malformed or tampered sidecar is rejected.
        string buildRecord=Path.Combine(stage,"build-record.json");InstallPaths.RefuseLinks(buildRecord);if(File.Exists(buildRecord)&&new FileInfo(buildRecord).Length>64L*1024L)throw new IOException("The staged build record is too large.");UpdateChannel.VerifyBuildRecord(release,File.Exists(buildRecord)?File.ReadAllBytes(buildRecord):null);
        DesktopInstaller.VerifyOwnedInstall();
        // Both the installed file and the runner must still have the hash recorded when the stage
        // was prepared.
        if(Hash(InstallPaths.Executable)!=job.OldHash||Hash(runner)!=job.OldHash)throw new IOException("The existing installation changed. Update was cancelled.");VerifyCandidate(candidate,release);
        using Process parent=Process.GetProcessById(job.ParentPid);
        // Confirms that the process behind the stored PID is the installed app, not an unrelated
        // process that reused the PID.
        if(!InstallPaths.Same(parent.MainModule!.FileName,InstallPaths.Executable))throw new IOException("The launching process does not match the installed app.");
        // Prepared is set only after every check passes. This unblocks PrepareAsync, whose app is
        // then expected to exit.
        using (var prepared=EventWaitHandle.OpenExisting(PreparedEvent(id)))prepared.Set();
        // Files are not touched while the launching app is alive; after 120 seconds the update is
        // abandoned.
        if(!parent.WaitForExit(120000))throw new IOException("SolriVo did not finish configuration recovery. Update was cancelled.");
        HostOptions hostOptions=HostOptions.Parse([]);
        using var instance=new InstanceLock(hostOptions.MutexNames);
        // A zero timeout makes any other running instance cancel the update immediately.
        bool acquired=instance.TryAcquire(TimeSpan.Zero);
        if(!acquired)throw new IOException("Another SolriVo process is running. Update was cancelled.");
        var transaction=new UpdateFileTransaction(InstallPaths.Executable,InstallPaths.Marker,candidate,stage,job.OldHash,release.Sha256);
        Process? updated=null;
        try
        {
            DesktopInstaller.VerifyOwnedInstall();
            // The last checks run immediately before the swap to narrow the window for changes.
            if(Hash(InstallPaths.Executable)!=job.OldHash)throw new IOException("Installation changed before replacement.");VerifyCandidate(candidate,release);
            // acquired is cleared so the failure and finally paths know the lock is no longer
            // held.
            transaction.Apply(release.Version);instance.Release();// the candidate must acquire it
            acquired=false;
            // Validate the exact installed binary, engine host and window, not merely process liveness.
            using EventWaitHandle ready=new(false,EventResetMode.ManualReset,ReadyEvent(id));
            var start=new ProcessStartInfo(InstallPaths.Executable){UseShellExecute=false};start.ArgumentList.Add("--update-ready");start.ArgumentList.Add(id);
            updated=Process.Start(start)??throw new IOException("The updated application could not launch.");
            // Success needs all four checks: the ready event within 60 seconds, the process still
            // alive, its image at the install path, and the installed hash equal to the release.
            if(!ready.WaitOne(TimeSpan.FromSeconds(60))||updated.HasExited||!InstallPaths.Same(updated.MainModule!.FileName,InstallPaths.Executable)||Hash(InstallPaths.Executable)!=release.Sha256)throw new IOException("The updated application did not confirm its UI, engine and executable identity.");
            // DisplayVersion is updated only when the uninstall entry points at this exact
            // executable with --uninstall.
            using(var uninstall=Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SolriVoDesktop",true))if(uninstall?.GetValue("UninstallString") is string value&&value=="\""+InstallPaths.Executable+"\" --uninstall")uninstall.SetValue("DisplayVersion",release.Version);
            File.WriteAllText(Path.Combine(stage,"result.json"),JsonSerializer.Serialize(new
            {
                outcome="installed",
                version=release.Version,
                artifactSha256=release.Sha256,
                processId=updated.Id,
                updatedUtc=DateTimeOffset.UtcNow
            }),new UTF8Encoding(false));
        }
        catch
        {
            // Only a process whose image is still the install path is killed. Otherwise recovery
            // stops and the files are left for manual recovery.
            if(updated is not null&&!updated.HasExited)
            {
                if(!InstallPaths.Same(updated.MainModule!.FileName,InstallPaths.Executable))throw new IOException("Candidate identity changed; recovery files retained for manual recovery.");
                updated.Kill(); updated.WaitForExit(10000);
            }
            // The candidate may keep running after a seconds-long readiness timeout. Re-take
            // the lock, terminate only that exact SolriVo image, and give it time to finish
            // recovery; do not restart the old executable while a child or updater is active.
            if(!acquired)acquired=instance.TryAcquire(TimeSpan.FromSeconds(60));
            if(!acquired)throw new IOException("The candidate is still recovering; predecessor retained for manual recovery.");
            // The lock is released before launching the previous app so that app can acquire it.
            if(PreviousAppNeedsRestart(transaction,()=>{InstallPaths.RefuseLinks(InstallPaths.Executable);return Hash(InstallPaths.Executable)==job.OldHash;}))
                {if(acquired){instance.Release();acquired=false;}using Process previous=Process.Start(new ProcessStartInfo(InstallPaths.Executable){UseShellExecute=false})??throw new IOException("The previous application could not launch.");PreviousRestarted=true;}
            // Rethrows the original exception so HandleCommand reports its message after the
            // restart status.
            throw;
        }
        finally
        {
            // Releases the lock only if this process still holds it, on both success and failure.
            if(acquired)instance.Release();
            updated?.Dispose();
        }
    }
    /// <summary>
    /// Sets the runner's ready event only after checking the id format, that this process runs from
    /// the install path, and that the marker version equals this build's ProductVersion.
    /// OpenExisting throws if the runner's event no longer exists.
    /// </summary>
    internal static void SignalReady(string id)
    {
        if(!Guid.TryParseExact(id,"N",out _)||Environment.ProcessPath is null||!InstallPaths.Same(Environment.ProcessPath,InstallPaths.Executable))throw new IOException("Updated app identity is invalid.");
        DesktopInstaller.VerifyOwnedInstall();
        using JsonDocument marker=JsonDocument.Parse(File.ReadAllText(InstallPaths.Marker));
        if(marker.RootElement.GetProperty("version").GetString()!=HostOptions.ProductVersion)throw new IOException("The running version does not match the installed update.");
        using EventWaitHandle ready=EventWaitHandle.OpenExisting(ReadyEvent(id));ready.Set();
    }
    /// <summary>
    /// Checks size first, then SHA-256, then the product version. For Version 2.1.0 with
    /// SourceCommit abc, both 2.1.0 and 2.1.0+abc are accepted.
    /// </summary>
    private static void VerifyCandidate(string path,DesktopRelease release)
    {
        InstallPaths.RefuseLinks(path);
        if(new FileInfo(path).Length!=release.Size||Hash(path)!=release.Sha256)throw new IOException("The staged update does not match its signed artifact.");
        // The executable may also advertise the signed version with its source commit appended.
        string? actual=FileVersionInfo.GetVersionInfo(path).ProductVersion;
        if(actual!=release.Version&&actual!=release.Version+"+"+release.SourceCommit)throw new IOException("The artifact product version differs from the signed release.");
    }
    /// <summary>
    /// The Local\ prefix scopes the events to the session, and the stage id keeps each update's
    /// names distinct.
    /// </summary>
    private static string PreparedEvent(string id)=>@"Local\SolriVo.Update.Prepared."+id;
    private static string ReadyEvent(string id)=>@"Local\SolriVo.Update.Ready."+id;
    private sealed record Job(int ParentPid,string OldHash,string Candidate,string Envelope);
}
