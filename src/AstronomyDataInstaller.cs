/*
 * Works out which astronomy data files a calculation needs, checks them and downloads any that are
 * missing or invalid before the calculation runs. PrepareAsync reads the calculation settings and
 * the chosen planetary file to decide what is required. It checks those files through
 * AstronomyDataStatus, hands any that fail to InstallMissingAsync, and returns options that point
 * at the installed copies. Installs run one at a time behind a shared semaphore. Each download is
 * verified by exact size and pinned SHA-256 while streaming and again on disk. It is then moved
 * over the target, with the old file restored if the move fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FindOrbGui {
internal static class AstronomyDataInstaller {
    /// <summary>
    /// The catalogue order matters: other code here picks entries by index (0 and 3 for the
    /// planetary files, 1 for BC-405, 2 for EFCC18, 4 for SB441-N16). Only the EFCC18 entry has a
    /// download size that differs from its installed size and carries a second hash, because it is
    /// fetched as an archive and extracted.
    /// </summary>
    public static readonly AstronomyDataItem[] Items = ServiceEndpoints.DataItems(new[] {
        new AstronomyDataItem("JPL DE430", "linux_p1550p2650.430", "Planet and Moon positions (required)", "https://ssd.jpl.nasa.gov/ftp/eph/planets/Linux/de430/linux_p1550p2650.430", 102_272_352,102_272_352,"0DEB23CA9269496FCBAB9F84BEC9F3F090E263BFB99C62428B212790721DE126"),
        new AstronomyDataItem("BC-405", "asteroid_ephemeris.txt", "300 asteroid perturbers (optional)", "https://drive.usercontent.google.com/download?id=BC405_FILE_ID_PLACEHOLDER&export=download&confirm=t", 130_938_464,130_938_464,"1C69403509E104C90F381830C0F828A2F7C034E0F055FA0798DE6BCA6221DD37"),
        new AstronomyDataItem("EFCC18", "bias.dat", "Catalogue debiasing (optional)", "https://ssd.jpl.nasa.gov/ftp/ssd/debias/debias_2018.tgz", 9_852_628,37_161_151,"EF6A50830BB83D8B1161E7ACB391EED988EA9708E9FBCCCC0C834DA6109476E3","288132CEFEA7F1BDF0989782DB1173948DD7DFEF7DA31910BE90B16B73CFEA6C"),
        new AstronomyDataItem("JPL DE441", "linux_m13000p17000.441", "Long-range planet and Moon positions (optional; about 2.6GiB)", "https://ssd.jpl.nasa.gov/ftp/eph/planets/Linux/de441/linux_m13000p17000.441", 2_788_676_624,2_788_676_624,"476096486DEF4E41BFCEB29AA27F50784DA0BCE318902BCF7B88CAAD058CD4DA"),
        new AstronomyDataItem("JPL SB441-N16", "sb441-n16.bsp", "Long-range16-body asteroid model (optional; differs from300-body BC-405)", "https://ssd.jpl.nasa.gov/ftp/eph/small_bodies/asteroids_de441/sb441-n16.bsp", 645_727_232,645_727_232,"919D612CE3C72A78FC7158F9120156542D0F21E6B8B052E4C1339C759747FD90") });
    /// <summary>
    /// Allows one install at a time, so concurrent preparations and manual installs never download
    /// or move the same target together.
    /// </summary>
    private static readonly SemaphoreSlim InstallGate = new(1, 1);
    /// <summary>
    /// Holds the cancellation sources of preparations still running so CancelPreparation can reach
    /// them; only the keys are used.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<CancellationTokenSource,byte> Preparations = new();
    /// <summary>
    /// Numbers each preparation so its start and done log lines can be matched.
    /// </summary>
    private static long preparationSequence;
    /// <summary>
    /// A preparation can finish and dispose its source between enumeration and Cancel, so that
    /// exception is ignored.
    /// </summary>
    internal static void CancelPreparation() { foreach (var item in Preparations.Keys) { try { item.Cancel(); } catch (ObjectDisposedException) { } } }
    internal static async Task<CalculationOptions> PrepareAsync(CalculationOptions options,CancellationToken cancellation=default) {
        // Non-null only when the SB441-N16 asteroid provider is chosen, bit 0x100000 of the hex
        // PERTURBERS value is set, and the planetary file is not already DE441. For example,
        // PERTURBERS "100000" with a DE430 planetary file takes this path.
        string? realPlanetaryFile=options.Environment.GetValueOrDefault("GUI_ASTEROID_PROVIDER")=="SB441-N16"&&int.TryParse(options.Environment.GetValueOrDefault("PERTURBERS"),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out int perturbers)&&(perturbers&0x100000)!=0&&!Path.GetFileName(options.JplFile).Equals(Items[3].FileName,StringComparison.OrdinalIgnoreCase)?Items.FirstOrDefault(i=>i.Name.StartsWith("JPL DE",StringComparison.Ordinal))?.FileName:null;
        // The default DE430 choice is silently upgraded to DE441; any other planetary file is
        // refused.
        if(realPlanetaryFile is not null) {
            // SB441 already contains DE441 actual asteroid states. Reject other custom planetary files instead of mixing truth models.
            if(Path.GetFileName(options.JplFile).Equals(Items[0].FileName,StringComparison.OrdinalIgnoreCase))options=options with{JplFile=Target(Items[3])};
            else throw new InvalidDataException("SB441-N16 requires the supported DE441 planetary file. Select or install DE441 instead of mixing this asteroid model with a different custom planetary provider.");
        }
        // Matches only by file name, so a catalogued planetary file in any folder counts as a
        // planned download, and its path is replaced by the installed location on return.
        var planetaryItem=Items.Where(i=>i.Name.StartsWith("JPL DE",StringComparison.Ordinal)).FirstOrDefault(i=>Path.GetFileName(options.JplFile).Equals(i.FileName,StringComparison.OrdinalIgnoreCase));
        bool plannedDownload=planetaryItem!=null;
        // A custom planetary file is not downloadable, so it must already exist.
        if(!plannedDownload&&!File.Exists(options.JplFile))throw new FileNotFoundException("The selected JPL ephemeris file is missing. Check the selected data file or use Install astronomy data.",options.JplFile);
        var selected=new List<string>(); if(plannedDownload)selected.Add(planetaryItem!.FileName);
        // The same perturber bit decides asteroid data: "1FFFFF" has bit 0x100000 set and selects
        // SB441-N16 or BC-405 by provider; "0FFFFF" selects neither.
        if(int.TryParse(options.Environment.GetValueOrDefault("PERTURBERS"),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out int indexedPerturbers)&&(indexedPerturbers&0x100000)!=0)selected.Add((options.Environment.GetValueOrDefault("GUI_ASTEROID_PROVIDER")=="SB441-N16")?Items[4].FileName:Items[1].FileName);
        // A last SETTINGS2 value of 1 means EFCC18.
        if(options.Environment.GetValueOrDefault("SETTINGS2","").Split(' ',StringSplitOptions.RemoveEmptyEntries).LastOrDefault()=="1")selected.Add(Items[2].FileName);
        // Linked so that either the caller's token or CancelPreparation stops this preparation.
        using var preparation=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        Preparations.TryAdd(preparation,0);
        try {
            var check=Interlocked.Increment(ref preparationSequence);
            var required=Items.Where(item=>selected.Contains(item.FileName)).ToArray();
            // A custom planetary file is listed first; for a planned download the empty
            // placeholder is filtered out. A custom "my.430" with debiasing gives "my.430,
            // bias.dat".
            var requiredNames=string.Join(", ",required.Select(item=>item.FileName).Prepend(plannedDownload?"":Path.GetFileName(options.JplFile)).Where(s=>s.Length>0));
            AppLog.Write("DATA-CHECK-START",$"check={check}; job={CalculationJobs.CurrentId}; required={requiredNames}; asteroids={selected.Contains(Items[1].FileName)||selected.Contains(Items[4].FileName)}; debiasing={selected.Contains(Items[2].FileName)}");
            // Checks run on the thread pool so hashing large files does not block the caller.
            var checks=await Task.Run(() => required.Select(item => new{item,check=AstronomyDataStatus.Check(item,preparation.Token,check)}).ToArray(),preparation.Token);
            // A custom planetary file is fingerprinted but never checked against a pinned hash.
            if(!plannedDownload)await Task.Run(()=>AstronomyDataStatus.Fingerprint(options.JplFile,preparation.Token),preparation.Token);
            var missing=checks.Where(c => !c.check.Valid).Select(c => c.item.FileName).ToArray();
            if(missing.Length>0){
                AppLog.Write("DATA-AUTO","Preparing required provider files: "+string.Join(", ",missing));
                // Only the files that failed their check are passed, so valid files are never
                // downloaded again.
                await InstallMissingAsync(new InlinePreparationProgress(
                    value=>{
                        // Progress is keyed by display name, so the name is matched back to its
                        // catalogue entry to show its file name and role.
                        var item=Items.FirstOrDefault(i=>i.Name==value.Item);string name=item is null?value.Item:$"{value.Item} ({item.FileName})";
                        double ratio=value.TotalBytes>0?(double)value.CompletedBytes/value.TotalBytes:0;
                        // Remaining time scales elapsed time by the bytes left: 20 s for 25 of 100
                        // MB gives 20×75/25 = 60 s. Before any bytes arrive the estimate stays
                        // undetermined.
                        double seconds=value.CompletedBytes>0&&value.Elapsed.TotalSeconds>0?value.Elapsed.TotalSeconds*(value.TotalBytes-value.CompletedBytes)/value.CompletedBytes:double.NaN;string eta=double.IsFinite(seconds)?$"{Math.Max(0,seconds):0}s":UiText.T("being determined");string endTime=double.IsFinite(seconds)?DateTime.Now.AddSeconds(Math.Max(0,seconds)).ToString("HH:mm:ss"):UiText.T("being determined");
                        CalculationWorkers.ReportDataProgress(
                            $"{UiText.T(value.Step)} {name}: {value.CompletedBytes}/{value.TotalBytes} ({ratio*100:0.0}%) ETA {eta} end {endTime}",
                            AstronomyDataStatus.Format("File: {0}\nPurpose: {1}\nCurrent step: {2}",item is null?CoreService.AstronomyDataDirectory:Target(item),item is null?value.Item:UiText.T(item.Role),UiText.T(value.Step)));
                    }),preparation.Token,missing);
            }
            // Stops here if cancellation arrived during or after the install, before any options
            // are rewritten.
            preparation.Token.ThrowIfCancellationRequested();
            if(selected.Contains(Items[1].FileName)) {
                // The BC-405 path passed to the cache falls back to the data directory when the
                // file is not in the astronomy data directory, as IsInstalled does. The
                // environment is copied into a new dictionary so the caller's options are left
                // unchanged.
                options=options with{Environment=new Dictionary<string,string>(options.Environment.ToDictionary(p => p.Key, p => p.Value)){["GUI_BC405_BINARY"]=await Bc405BinaryCache.PrepareAsync(File.Exists(Target(Items[1]))?Target(Items[1]):Path.Combine(CoreService.DataDirectory,Items[1].FileName),Items[1].Sha256,preparation.Token)}};
            }
            if(selected.Contains(Items[4].FileName))options=options with{Environment=new Dictionary<string,string>(options.Environment.ToDictionary(p => p.Key, p => p.Value)){["GUI_SB441_FILE"]=Target(Items[4])}};
            var message=AstronomyDataStatus.Format("Required files: {0}\nVerified cache entries: {1}\nFiles downloaded or repaired: {2}\nRepeated checks belong to new calculation/propagation passes. Unchanged files are reused; downloads occur only for missing or invalid required files.",requiredNames,checks.Count(c => c.check.Cached),missing.Length);
            CalculationWorkers.ReportDataProgress(UiText.T("Astronomy data ready.")+" "+requiredNames,message);
            AppLog.Write("DATA-CHECK-DONE",$"check={check}; job={CalculationJobs.CurrentId}; required={requiredNames}; cached={checks.Count(c=>c.check.Cached)}; repaired={missing.Length}");
            // Return a new options value only when download preparation changed it.
            return plannedDownload?(options with{JplFile=File.Exists(Target(planetaryItem!))?Target(planetaryItem!):Path.Combine(CoreService.DataDirectory,planetaryItem!.FileName)}):options;
        } finally { Preparations.TryRemove(preparation,out _); }
    }
    /// <summary>
    /// The preferred install location; the data directory is only a read fallback.
    /// </summary>
    public static string Target(AstronomyDataItem item)=>Path.Combine(CoreService.AstronomyDataDirectory,item.FileName);
    public static bool IsInstalled(AstronomyDataItem item){
        // Validates whichever copy exists, preferring the astronomy data directory.
        string target=Target(item),installed=File.Exists(target)?target:Path.Combine(CoreService.DataDirectory,item.FileName);
        return IsValid(installed,item.InstalledBytes,item.Sha256);
    }
    /// <summary>
    /// Same rule as IsInstalled, but the hash can be cancelled and reports progress. The size test
    /// comes first so a wrong-sized file is never hashed.
    /// </summary>
    internal static bool IsInstalledCancellable(AstronomyDataItem item,CancellationToken cancellation,Action<FileHashProgress>? report=null){string target=Target(item),installed=File.Exists(target)?target:Path.Combine(CoreService.DataDirectory,item.FileName);var info=new FileInfo(installed);return info.Exists&&info.Length==item.InstalledBytes&&FitSolutionCache.HashWithProgress(installed,cancellation,report).Equals(item.Sha256,StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Size is compared first so a wrong-sized file is rejected without reading it.
    /// </summary>
    private static bool IsValid(string path,long expectedBytes,string expectedHash){
        if(!File.Exists(path)||new FileInfo(path).Length!=expectedBytes)return false;
        return FitSolutionCache.Hash(path).Equals(expectedHash,StringComparison.OrdinalIgnoreCase);
    }
    public static async Task<int> InstallMissingAsync(IProgress<AstronomyInstallProgress> progress,CancellationToken cancellation,IReadOnlyCollection<string>? selected=null) {
        // Waiting can be cancelled; the gate is released only if it was taken.
        await InstallGate.WaitAsync(cancellation);
        try { return await InstallMissingCoreAsync(progress, cancellation, selected); }
        finally { InstallGate.Release(); }
    }
    private static async Task<int> InstallMissingCoreAsync(IProgress<AstronomyInstallProgress> progress,CancellationToken cancellation,IReadOnlyCollection<string>? selected) {
        Directory.CreateDirectory(CoreService.AstronomyDataDirectory);
        var downloadDirectory=Path.Combine(DataProvenance.DirectoryPath,"downloads");
        Directory.CreateDirectory(downloadDirectory);
        // A null selection means every catalogue entry; installed entries are skipped either way.
        var items=Items.Where(item=>!IsInstalled(item)&&(selected==null||selected.Contains(item.FileName))).ToArray();
        // Total counts download bytes, so an archive counts at its compressed size: DE430 plus
        // EFCC18 totals 102,272,352 + 9,852,628 = 112,124,980 bytes.
        var total=items.Sum(item=>item.DownloadBytes); long completed=0;int installed=0;var watch=Stopwatch.StartNew();var lastProgress=TimeSpan.Zero;
        using HttpClient client=new(ServiceEndpoints.Handler(new HttpClientHandler{AutomaticDecompression=DecompressionMethods.None})){Timeout=TimeSpan.FromMinutes(30)};
        client.DefaultRequestHeaders.UserAgent.ParseAdd("OrbitWorkbench/0.1.10");
        foreach(var item in items) {
            const int bufferSize=131_072;
            cancellation.ThrowIfCancellationRequested();
            progress.Report(new AstronomyInstallProgress(item.Name,"Downloading",completed,total,watch.Elapsed));
            // Bounds the response wait and every read below.
            using var transferDeadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Limits each item separately to thirty minutes, in addition to the client timeout.
            transferDeadline.CancelAfter(TimeSpan.FromMinutes(30));
            var transferToken=transferDeadline.Token;
            // A unique staging name keeps a leftover file from blocking the CreateNew open below.
            var downloaded=Path.Combine(downloadDirectory,$"{item.FileName}.{Guid.NewGuid():N}.download");
            var extracted=downloaded+".extracted";
            try {
                // Entries without an archive hash are verified directly against their installed
                // hash.
                var archiveHash=item.ArchiveSha256??item.Sha256;
                // The pinned bytes are compressed separately; the archive hash protects the download, not the installed member.
                using var receivedHash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                DateTime? providerModified;
                using(var response=await client.GetAsync(item.Source,HttpCompletionOption.ResponseHeadersRead,transferToken)) {
                    UserFailures.EnsureSuccess(response,"Astronomy data: "+item.Name,item.Source);
                    providerModified=response.Content.Headers.LastModified?.UtcDateTime;
                    // Because && binds tighter than ||, this throws when a declared length differs
                    // or when the body is HTML. A missing length is tolerated and enforced while
                    // reading.
                    if(response.Content.Headers.ContentLength is{}length&&length!=item.DownloadBytes||response.Content.Headers.ContentType?.MediaType=="text/html")throw new InvalidDataException(item.Name+" returned an unexpected file. The provider may have changed its download.");
                    using var input=await response.Content.ReadAsStreamAsync(transferToken);using var output=new FileStream(downloaded,FileMode.CreateNew,FileAccess.Write,FileShare.None,bufferSize,true);
                    byte[] buffer=new byte[bufferSize];long received=0;int count;
                    while((count=await input.ReadAsync(buffer,transferToken))>0){
                        await output.WriteAsync(buffer.AsMemory(0,count),transferToken);
                        receivedHash.AppendData(buffer,0,count);received+=count;
                        // Stops as soon as the stream runs past the pinned size instead of filling
                        // the disk.
                        if(received>item.DownloadBytes)throw new InvalidDataException(item.Name+" exceeded its expected download size.");
                        // Throttles reports to one per 100 ms, plus one at the exact final byte.
                        if(received==item.DownloadBytes||watch.Elapsed-lastProgress>=TimeSpan.FromMilliseconds(100)){progress.Report(new(item.Name,"Downloading",completed+received,total,watch.Elapsed));lastProgress=watch.Elapsed;}
                    }
                    if(received!=item.DownloadBytes)throw new InvalidDataException(item.Name+" download was incomplete.");
                    // The flush to disk comes before the on-disk re-hash, so that hash reads
                    // durable bytes.
                    await output.FlushAsync(transferToken);output.Flush(true);
                    if(!Convert.ToHexString(receivedHash.GetHashAndReset()).Equals(archiveHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(item.Name+" received data failed the pinned SHA-256 check. The existing data remain installed.");
                }
                // Provider modification times describe the remote replacement, not this staged verification.
                if(providerModified is{}sourceTime)File.SetLastWriteTimeUtc(downloaded,sourceTime);
                progress.Report(new(item.Name,"Verifying saved file",completed,total,watch.Elapsed));
                // Re-hashing the saved file confirms the disk copy matches what was hashed in
                // memory while streaming.
                if(!await Task.Run(()=>FitSolutionCache.HashWithProgress(downloaded,cancellation,p=>progress.Report(new(item.Name,"Verifying saved file",completed+p.Completed,total,watch.Elapsed))).Equals(archiveHash,StringComparison.OrdinalIgnoreCase),cancellation))
                    throw new InvalidDataException(item.Name+" failed its SHA-256 check.");
                // Advances by the pinned size even though extraction follows, so the byte total
                // stays consistent.
                completed+=item.DownloadBytes;
                progress.Report(new(item.Name,item.ArchiveSha256==null?"Installing":"Extracting",completed,total,watch.Elapsed));
                if(item.ArchiveSha256!=null){
                    await ExtractBiasAsync(downloaded,extracted,item,cancellation);
                    // The extracted member gets its own size and hash check, separate from the
                    // archive check.
                    if(!await Task.Run(()=>IsValid(extracted,item.InstalledBytes,item.Sha256),cancellation))throw new InvalidDataException(item.Name+" extracted file failed its SHA-256 check.");
                }
                var final=item.ArchiveSha256==null?downloaded:extracted;var target=Target(item);
                // Preserve an existing useful file until the replacement is installed.
                var backup=target+".before-repair-"+DateTime.Now.ToString("yyyyMMdd-HHmmss");
                bool hadExisting=File.Exists(target);
                // The old file is moved aside, not deleted, so it survives a failed install.
                if(hadExisting)File.Move(target,backup);
                try { File.Move(final,target); FitSolutionCache.RememberVerifiedRename(final,target); }
                catch { if(hadExisting&&File.Exists(backup))File.Move(backup,target); throw; }
                DataProvenance.Record("provider-download",target,item.Source,item.Sha256,item.InstalledBytes,"Exact byte count and pinned SHA-256 verified; provider archive extracted where applicable.");
                AppLog.Write("DATA-INSTALL",item.Name+"; "+target);installed++;
            } catch(Exception exception) { throw UserFailures.Context(exception,"Astronomy data: "+item.Name,item.Source); }
            finally { if(File.Exists(downloaded))File.Delete(downloaded);if(File.Exists(extracted))File.Delete(extracted); }
        }
        // Reports the total as done and returns how many items were installed, which is zero when
        // nothing was pending.
        progress.Report(new("Astronomy data","Complete",total,total,watch.Elapsed));return installed;
    }
    private static async Task ExtractBiasAsync(string archivePath,string outputPath,AstronomyDataItem item,CancellationToken cancellation) {
        // JPL distributes EFCC18 as a gzip TAR archive containing bias.dat.
        using var archive=File.OpenRead(archivePath);using var gzip=new System.IO.Compression.GZipStream(archive,System.IO.Compression.CompressionMode.Decompress);
        using var tar=new System.Formats.Tar.TarReader(gzip);bool found=false;System.Formats.Tar.TarEntry? entry;
        // With copyData false, each entry's data stream reads straight from the gzip stream, so it
        // must be copied before the next entry is requested.
        while((entry=tar.GetNextEntry(false))!=null) {
            cancellation.ThrowIfCancellationRequested();
            if(entry.Name.Equals("bias.dat",StringComparison.Ordinal)&&entry.DataStream!=null) {
                // Rejects a second bias.dat or one whose length differs from the pinned installed
                // size, before writing anything.
                if(found||entry.Length!=item.InstalledBytes)throw new InvalidDataException("The EFCC18 archive has an unexpected bias.dat entry.");
                using var output=new FileStream(outputPath,FileMode.CreateNew,FileAccess.Write,FileShare.None,131_072,true);await entry.DataStream.CopyToAsync(output,cancellation);found=true;
            }
        }
        if(!found)throw new InvalidDataException("The EFCC18 archive contains no bias.dat.");
    }
    /// <summary>
    /// Calls the callback on the reporting thread at once, unlike Progress&lt;T&gt;, which posts to
    /// a captured synchronization context.
    /// </summary>
    private sealed class InlinePreparationProgress : IProgress<AstronomyInstallProgress> {
        private readonly Action<AstronomyInstallProgress> report;
        public InlinePreparationProgress(Action<AstronomyInstallProgress> report) => this.report = report;
        public void Report(AstronomyInstallProgress value) => report(value);
    }
}
}
