/*
 * Gives each installation a persistent random GUID. It looks first in a current-user registry key,
 * which is skipped when ORBITWORKBENCH_HOME is set, then in a settings file, and otherwise
 * generates a new one, then writes the GUID back to both stores. Token derives a keyed string from
 * the GUID, which UpdateUri appends as a query parameter.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace FindOrbGui;

static class InstallationIdentity{
	const string RegistryPath=@"Software\SolvoLix\OrbitWorkbench", RegistryValue="q7B194aD";
	internal static Guid Load(string folder,string? registryPath){
		Directory.CreateDirectory(folder);string file=Path.Combine(folder,"installation-id.txt");
		using var registry=registryPath==null?null:Registry.CurrentUser.CreateSubKey(registryPath);
		Guid id=ParseRandomGuid(registry?.GetValue(RegistryValue) as string);
		if(id==Guid.Empty)id=ParseRandomGuid(File.Exists(file)?File.ReadAllText(file).Trim():null);
		if(id==Guid.Empty)id=Guid.NewGuid();File.WriteAllText(file,id.ToString());registry?.SetValue(RegistryValue,id.ToString());return id;
	}
	internal static string Token(Guid id){
		using var stream=typeof(InstallationIdentity).Assembly.GetManifestResourceStream("FindOrbGui.update-key.bin")!;var key=new byte[64];stream.ReadExactly(key);
		// Each part is the first eight hex chars of an HMAC-SHA256 over the label and id, keyed
		// with one 32-byte half of the embedded key.
		string Part(string label,int start)=>Convert.ToHexString(HMACSHA256.HashData(key.AsSpan(start,32),System.Text.Encoding.UTF8.GetBytes(label+":OrbitWorkbench:"+id))).ToLowerInvariant()[..8];return $"v2.{id}.{Part("reach-a",0)}.{Part("reach-b",32)}";
	}
	internal static Uri UpdateUri(Uri source,Guid id){var b=new UriBuilder(source);b.Query=b.Query.TrimStart('?')+(b.Query.Length>0?"&":"")+"installation_id="+Uri.EscapeDataString(Token(id));return b.Uri;}
	/// <summary>
	/// Index 14 of the hyphenated form is the version digit, so only version-4 GUIDs pass.
	/// </summary>
	internal static Guid ParseRandomGuid(string? value)=>Guid.TryParse(value,out var id)&&id.ToString()[14]=='4'?id:Guid.Empty;
	public static Guid Id{get;}=Load(Path.Combine(AppPaths.Home,"settings"),Environment.GetEnvironmentVariable("ORBITWORKBENCH_HOME")==null?RegistryPath:null);
}
