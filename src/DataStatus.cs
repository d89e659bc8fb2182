/*
 * Checks astronomy data files by size and pinned SHA-256, chooses a planetary data file for a
 * requested interval, writes session files atomically, and converts BC405 text data into a cached
 * binary file. All hashing goes through FitSolutionCache.HashWithProgress, and its progress
 * reports are forwarded to CalculationWorkers.ReportDataProgress. AtomicSessionFile runs writers
 * of the same path one at a time. Bc405BinaryCache reuses a binary file only when its JSON proof
 * and a fresh hash agree.
 */
using System.Security.Cryptography;
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;

namespace FindOrbGui;

internal sealed record DataFileCheck(bool Valid, bool Cached, string Path, string Reason);

internal static class AstronomyDataStatus {
	/// <summary>
	/// The template is translated before formatting, so translated text must keep the same
	/// placeholder indices.
	/// </summary>
	internal static string Format(string text, params object[] values) => string.Format(CultureInfo.CurrentCulture, UiText.T(text), values);
	/// <summary>
	/// Returns Valid only when the file exists, has exactly InstalledBytes and its SHA-256 matches
	/// item.Sha256, compared case-insensitively; the size test runs first, so a wrong file is
	/// rejected without reading it.
	/// </summary>
	internal static DataFileCheck Check(AstronomyDataItem item, CancellationToken cancellation, long check) {
		string target = AstronomyDataInstaller.Target(item);
		CalculationWorkers.ReportDataProgress(Format("{0}: checking required file {1}", item.Name, item.FileName), Format("Imported data: {0}\nBundled data: {1}\nPurpose: {2}", target, Path.Combine(CoreService.DataDirectory, item.FileName), UiText.T(item.Role)));
		bool cached = false;
		// The bundled file is used only when nothing exists at the imported target.
		string path = File.Exists(target) ? target : Path.Combine(CoreService.DataDirectory, item.FileName);
		var file = new FileInfo(path);
		string detail = Format("File: {0}\nPurpose: {1}\nCheck #{2}: availability before a calculation or propagation pass. This does not download an unchanged file.", path, UiText.T(item.Role), check);
		// Every outcome passes through here; it is always logged, and reported as unavailable only
		// when invalid.
		DataFileCheck Log(bool valid, bool wasCached, string reason) { AppLog.Write("DATA-CHECK", $"check={check}; job={CalculationJobs.CurrentId}; file={path}; valid={valid}; cached={wasCached}; {reason}"); if (!valid) CalculationWorkers.ReportDataProgress(Format("Astronomy data unavailable: {0}", item.FileName), detail + "\n" + UiText.T(reason)); return new DataFileCheck(valid, wasCached, path, reason); }
		if (!file.Exists) return Log(false, false, "Missing file.");
		detail += "\n" + Format("Size: {0} bytes\nModified UTC: {1}", file.Length, file.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
		if (file.Length != item.InstalledBytes) return Log(false, false, Format("Wrong file size: {0}; expected {1} bytes.", file.Length, item.InstalledBytes));
		// Each report is one of three cases: a reused cached hash, waiting for another
		// verification of the same file, or bytes read so far.
		string sha = FitSolutionCache.HashWithProgress(path, cancellation, progress => { cached = progress.Cached; CalculationWorkers.ReportDataProgress(progress.Cached ? Format("{0}: verified data reused ({1})", item.Name, item.FileName) : progress.Waiting ? Format("Waiting for file verification: {0}", item.FileName) : Format("{2} SHA-256: {0}/{1}", progress.Completed, progress.Total, item.FileName), detail + "\n" + (progress.Cached ? UiText.T("Cached SHA-256; file size and modification time are unchanged.") : progress.Waiting ? UiText.T("Another request is verifying the same file. Stop remains available.") : Format("Reading {0} of {1} bytes for SHA-256 verification.", progress.Completed, progress.Total))); });
		return Log(sha.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase), cached, sha.Equals(item.Sha256, StringComparison.OrdinalIgnoreCase) ? "Pinned SHA-256 matches." : "SHA-256 mismatch; repair download required.");
	}
	/// <summary>
	/// Returns the file's SHA-256 without comparing it to a pinned value.
	/// </summary>
	internal static string Fingerprint(string path, CancellationToken cancellation) {
		string detail = Format("File: {0}\nPurpose: saved-result identity. Support files may be fingerprinted even when an optional force model is disabled. No download is performed here.", path);
		CalculationWorkers.ReportDataProgress(Format("{0}: checking saved-result identity", Path.GetFileName(path)), detail);
		return FitSolutionCache.HashWithProgress(path, cancellation, p => CalculationWorkers.ReportDataProgress((p.Cached ? Format("Verified fingerprint reused: {0}", Path.GetFileName(path)) : p.Waiting ? Format("Waiting for file verification: {0}", Path.GetFileName(path)) : Format("{2} SHA-256: {0}/{1}", p.Completed, p.Total, Path.GetFileName(path))), detail));
	}
}

/// <summary>A complete planetary provider does not cover the requested interval; results so far remain valid, unlike missing assets or corruption.</summary>
internal sealed class PlanetaryCoverageException(string message) : IOException(message);

internal static class AstronomyProviderSelection {
	internal const double StandardStart = 2287184.5;
	internal const double StandardEnd = 2688976.5;
	internal const double ExtendedStart = -3027215.5;
	internal const double ExtendedEnd = 7930192.5;
	/// <summary>
	/// Orders the bounds, then picks the default JPL file if both lie in the standard range, else
	/// the target of installer item 3 if both lie in the extended range. Example: 2300000.5 to
	/// 2400000.5 gets the default file, 2000000.5 to 2400000.5 the installer item, and anything
	/// past ExtendedEnd throws.
	/// </summary>
	internal static string Choose(double first, double last) {
		// The sum is non-finite when either value is NaN or infinite, or when two large values
		// overflow.
		if (!double.IsFinite(first + last)) throw new InvalidDataException("The requested planetary-data interval is not finite.");
		if (first > last) (first, last) = (last, first);
		if (first >= StandardStart && last <= StandardEnd) return CoreService.DefaultJplFile;
		if (first >= ExtendedStart && last <= ExtendedEnd) return AstronomyDataInstaller.Target(AstronomyDataInstaller.Items[3]);
		throw new PlanetaryCoverageException($"The requested interval exceeds the available native DE441 file: {ElementEpochPlan.Civil(ExtendedStart):yyyy-MM-dd} to {ElementEpochPlan.Civil(ExtendedEnd):yyyy-MM-dd}, proleptic Gregorian. Existing results are retained; shorten the requested interval.");
	}
}

internal static class AtomicSessionFile {
	/// <summary>
	/// One lock object per full path, compared case-insensitively, so writes to the same file
	/// within this process run one at a time.
	/// </summary>
	static readonly ConcurrentDictionary<string, object> Gates=new(StringComparer.OrdinalIgnoreCase);
	internal static string Read(string path) { using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete); using var reader=new StreamReader(stream,Encoding.UTF8); return reader.ReadToEnd(); }
	/// <summary>
	/// The low 16 bits of HResult hold the Windows error code; 32 and 33 are the sharing and lock
	/// violations.
	/// </summary>
	internal static bool SharingViolation(IOException error)=>(error.HResult&0xffff) is 32 or 33;
	/// <summary>
	/// Tries the action up to nine times, waiting 40, 80, up to 320 ms between tries, about 1.4 s
	/// in all. Code 5 is access denied. The ninth failure propagates.
	/// </summary>
	internal static void Retry(Action action) {
		for(int attempt=0;;attempt++)
		try{action();break;}catch(IOException error)when(SharingViolation(error)&&attempt<8){Thread.Sleep(40*(attempt+1));}
		catch(UnauthorizedAccessException error)when((error.HResult&0xffff)==5&&attempt<8){Thread.Sleep(40*(attempt+1));}
	}
	/// <summary>
	/// Writes UTF-8 without a byte-order mark to a uniquely named pending file and flushes it to
	/// disk. If asked, it copies the current file to .bak with its original times. It then moves
	/// the pending file over the target.
	/// </summary>
	internal static void Write(string path, string contents, bool backup = false) {
		path=Path.GetFullPath(path);
		lock(Gates.GetOrAdd(path,_=>new object())){
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		string temporary=path+"."+Guid.NewGuid().ToString("N")+".pending"; byte[] bytes=new UTF8Encoding(false).GetBytes(contents);
		using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}
		try {
			if (backup && File.Exists(path)) {
				var source=new FileInfo(path);
				Retry(()=>File.Copy(path,path + ".bak", true));
				File.SetCreationTimeUtc(path+".bak",source.CreationTimeUtc);
				File.SetLastWriteTimeUtc(path+".bak",source.LastWriteTimeUtc);
			}
			// If the backup or the move fails, the pending file stays on disk, and its path is
			// logged and put into the thrown IOException.
			Retry(()=>File.Move(temporary, path, true));
		} catch (Exception error) { AppLog.Write("SESSION-PENDING", "chat=my_find_orbit; recoverable snapshot="+temporary); throw new IOException("The session snapshot is preserved at "+temporary+". "+error.Message,error); } } }
}

/// <summary>Converts the verified BC405 text data into little-endian IEEE-754 values once per data hash.</summary>
internal static class Bc405BinaryCache {
	/// <summary>
	/// Equals 6577200 doubles of 8 bytes each; conversion fails unless the input yields exactly
	/// this many values.
	/// </summary>
	internal const long ExpectedBytes=52617600L;
	/// <summary>
	/// Lets only one preparation run at a time.
	/// </summary>
	static readonly SemaphoreSlim Gate=new(1,1);
	internal static string DirectoryPath=>Path.Combine(AppPaths.Home,"cache","asteroid-binary");
	internal static async Task<string> PrepareAsync(string source,string sourceHash,CancellationToken cancellation) {
		await Gate.WaitAsync(cancellation);
		try {
			Directory.CreateDirectory(DirectoryPath);
			// The source hash is part of the name, so each source gets its own binary and proof
			// files.
			string path=Path.Combine(DirectoryPath,"ieee754-v1-"+sourceHash+".bin"),proofPath=path+".json";
			// Reuses the file only if the proof names the same source hash and byte count, the
			// length matches, and a fresh hash equals the recorded binary hash. A malformed proof
			// is logged and leads to a new conversion.
			if(File.Exists(path)&&File.Exists(proofPath))try{var proof=JsonSerializer.Deserialize<Proof>(await File.ReadAllTextAsync(proofPath,cancellation));if(proof?.SourceSha256==sourceHash&&proof.Bytes==ExpectedBytes&&new FileInfo(path).Length==ExpectedBytes&&(await Task.Run(()=>FitSolutionCache.HashWithProgress(path,cancellation,p=>CalculationWorkers.ReportDataProgress(p.Cached?"Reusing verified BC405 binary data":"Verifying BC405 binary data",path)),cancellation)).Equals(proof.BinarySha256,StringComparison.OrdinalIgnoreCase))return path;}catch(JsonException error){AppLog.Error("BC405-CACHE-PROOF chat=my_find_orbit",error);}
			return await Task.Run(()=>Convert(source,sourceHash,path,proofPath,cancellation),cancellation);
		} finally { Gate.Release(); }
	}
	sealed record Proof(string SourceSha256,string BinarySha256,long Bytes);
	/// <summary>
	/// Converts into a staging file, then checks the input hash, the value count and an independent
	/// re-hash of the output before renaming the stage into place.
	/// </summary>
	static string Convert(string source,string sourceHash,string path,string proofPath,CancellationToken cancellation) {
		string stage=path+"."+Guid.NewGuid().ToString("N")+".tmp";
		try {
			using var binaryHasher=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			using var sourceSha=SHA256.Create();
			// The buffer holds 8192 doubles, 65536 bytes; it is flushed when full and once more
			// after the loop, and each flush feeds the same bytes to binaryHasher, so binaryHash
			// describes exactly what was written to the stage file.
			long values=0;const int bufferDoubles=8192;var buffer=new byte[checked(bufferDoubles*sizeof(double))];int used=0;var nextReport=Environment.TickCount64;
			// The CryptoStream hashes the input as the reader consumes it, so the digest covers
			// exactly the bytes that were parsed.
			using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,1<<17,FileOptions.SequentialScan))using(var hashing=new CryptoStream(input,sourceSha,CryptoStreamMode.Read))using(var reader=new StreamReader(hashing,Encoding.ASCII,false,1<<17))using(var output=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None,1<<17,FileOptions.SequentialScan)){
				string? line;
				// Any line that is not a finite invariant-culture number stops the conversion;
				// progress is reported at most every 250 ms.
				while((line=reader.ReadLine())!=null){cancellation.ThrowIfCancellationRequested();if(!double.TryParse(line,NumberStyles.Float,CultureInfo.InvariantCulture,out double value)||!double.IsFinite(value))throw new InvalidDataException("The verified BC405 input contains an invalid numerical record; the original provider has been retained.");BinaryPrimitives.WriteDoubleLittleEndian(buffer.AsSpan(used,8),value);used+=8;values++;if(used==buffer.Length){output.Write(buffer,0,used);binaryHasher.AppendData(buffer,0,used);used=0;}if(Environment.TickCount64>=nextReport){CalculationWorkers.ReportDataProgress($"Preparing reusable BC405 binary data: {values*8}/{ExpectedBytes}","One-time lossless decimal-to-double conversion; all asteroid samples and the original force model are retained.");nextReport=Environment.TickCount64+250;}}
				// The last partial buffer goes to both the file and the hasher before the observed
				// input digest is compared.
				string observedInput=System.Convert.ToHexString(sourceSha.Hash!); if(used>0){output.Write(buffer,0,used);binaryHasher.AppendData(buffer,0,used);} output.Flush(true); if(!observedInput.Equals(sourceHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("BC405 changed during preparation or differs from the verified provider. No replacement data were accepted.");
			}
			if(values*8!=ExpectedBytes)throw new InvalidDataException("The BC405 sample count differs from the supported 300-asteroid provider. No alternative force model has been substituted.");
			string binaryHash=System.Convert.ToHexString(binaryHasher.GetHashAndReset());
			string independentHash=FitSolutionCache.HashWithProgress(stage,cancellation,p=>CalculationWorkers.ReportDataProgress("Verifying newly prepared BC405 data",stage));
			if(!binaryHash.Equals(independentHash,StringComparison.OrdinalIgnoreCase))throw new IOException("The reusable BC405 data failed independent destination verification. The original input is retained.");
			// The proof gets its own temporary file and is written after the binary is in place,
			// so a binary without a proof is never reused.
			File.Move(stage,path,true);FitSolutionCache.RememberVerifiedRename(stage,path);var proof=new Proof(sourceHash,binaryHash,ExpectedBytes);string proofStage=proofPath+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(proofStage,JsonSerializer.Serialize(proof));File.Move(proofStage,proofPath,true);}finally{if(File.Exists(proofStage))File.Delete(proofStage);}AppLog.Write("BC405-CACHE","chat=my_find_orbit; exact 300-body binary conversion; samples="+values+"; same force model/tolerance; no per-run provider copy");return path;
		} finally { if(File.Exists(stage)) File.Delete(stage); }
	}
}
