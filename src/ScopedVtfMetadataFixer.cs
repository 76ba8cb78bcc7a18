/*
 * Checks one fixed VTF path under a staging directory and rewrites it only when its SHA-256 equals
 * the pinned source hash and its header and pixel bytes match a pinned layout. The rewrite changes
 * four bytes, and the result must hash to a second pinned value before and after it reaches disk.
 * Files already at the fixed hash, or at any other hash, are left unchanged; the latter may add a
 * warning. Results are exposed through static fields that Apply resets on every call, so callers
 * read LastFixedFiles, LastWarnings, LastReport and LastManifestJson after it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

public static class ScopedVtfMetadataFixer {
    const string Relative = "materials/melberex_brivovo/melberex_naruto/v1/konoha/models/akimichi/mat_crab_joints.vtf";
    const string OriginalSha = "577e8c864b08dd34c5d32cd47cb7e8844662d5cea9bbb9dfc1f149db02dd9d12";
    const string FixedSha = "eeb45a70179a7b01f7a0c157838acc73b65359fba7d915e046fe3ee8c8ed0350";
    const string PixelSha = "160f2f444b69357d83bbd8ddc1109c8f283eed3e0d8a4d2492c93d884ddd6d99";
    public static List<string> LastFixedFiles = new List<string>();
    public static List<string> LastWarnings = new List<string>();
    public static string LastReport = "";
    public static string LastManifestJson = "{}";
    /// <summary>
    /// Lowercase hex SHA-256 with no separators, the same form as the pinned constants.
    /// </summary>
    static string Hash(byte[] bytes){ using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Resetting the results first means a missing file reports "not_present" rather than leaving
    /// the previous call's output.
    /// </summary>
    public static void Apply(string stagingRoot) {
        LastFixedFiles = new List<string>();
        LastWarnings = new List<string>();
        LastReport = "VTF metadata compatibility: no matching resource in this job.";
        LastManifestJson = "{\"applied\":false,\"reason\":\"not_present\"}";
        // Trailing separators are trimmed so the prefix check appends exactly one. For example,
        // "C:\job\" becomes "C:\job", and the check then tests "C:\job\".
        string root = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string path = Path.GetFullPath(Path.Combine(root, Relative.Replace('/', Path.DirectorySeparatorChar)));
        // The resolved target must lie strictly inside root. The comparison ignores case.
        if(!path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("VTF staging path escapes private job directory.");
        if(!File.Exists(path)) return;
        byte[] b=File.ReadAllBytes(path); string h=Hash(b);
        // A file already at the fixed hash is reported as compatible and is not written.
        if(h==FixedSha){LastReport="VTF metadata compatibility: known 4x4 container already present; no change.";LastManifestJson="{\"applied\":false,\"already_compatible\":true,\"sha256\":\""+FixedSha+"\"}";return;}
        if(h!=OriginalSha){
            LastReport="VTF metadata compatibility: another original resource version, left unchanged."; LastManifestJson="{\"applied\":false,\"reason\":\"different_source_hash\",\"sha256\":\""+h+"\"}";
            // For any other hash, the header is read only to decide on a warning. The warning is
            // added if the file has at least 64 bytes, the four leading bytes match, the int at 52
            // is 13, 14, 15 or 20, and either 16-bit field at 16 or 18 is below 4.
            if(b.Length>=64 && b[0]==86&&b[1]==84&&b[2]==70&&b[3]==0){int fm=BitConverter.ToInt32(b,52);if((fm==13||fm==14||fm==15||fm==20)&&(BitConverter.ToUInt16(b,16)<4||BitConverter.ToUInt16(b,18)<4))LastWarnings.Add("Untested tiny compressed VTF source; no pixel or metadata change performed: "+Relative);}
            return;
        }
        // Even with the source hash matched, every field the rewrite relies on is rechecked. These
        // are: length 112, 16-bit values of 1 at 16 and 18, 13 at 52 and 57, bytes 61 and 62 equal
        // to 1, and data offsets 96 and 104 at 84 and 92.
        if(b.Length!=112||BitConverter.ToInt32(b,4)!=7||BitConverter.ToInt32(b,8)!=5||BitConverter.ToInt32(b,12)!=96||BitConverter.ToUInt16(b,16)!=1||BitConverter.ToUInt16(b,18)!=1||BitConverter.ToInt32(b,52)!=13||b[56]!=1||BitConverter.ToInt32(b,57)!=13||b[61]!=1||b[62]!=1||BitConverter.ToInt32(b,68)!=2||BitConverter.ToInt32(b,84)!=96||BitConverter.ToInt32(b,92)!=104) throw new InvalidDataException("Pinned VTF header layout changed.");
        // The two 8-byte blocks at 96 and 104 must be identical.
        for(int i=0;i<8;i++) if(b[96+i]!=b[104+i]) throw new InvalidDataException("Pinned VTF pixel blocks differ.");
        if(BitConverter.ToUInt32(b,100)!=0xAAAAAAAAu||BitConverter.ToUInt32(b,108)!=0xAAAAAAAAu) throw new InvalidDataException("Pinned VTF blocks are not the evidenced constant texels.");
        // The 16 bytes from 96 to the end are pinned, so the rewrite is shown to leave them
        // untouched.
        byte[] payload=new byte[16]; Buffer.BlockCopy(b,96,payload,0,16); if(Hash(payload)!=PixelSha) throw new InvalidDataException("Pinned VTF compressed pixels changed.");
        // Each 16-bit field at 16 and 18 was checked to be 1, so its high byte is 0, and setting
        // only the low byte makes the field 4.
        byte[] f=(byte[])b.Clone(); f[16]=4;f[18]=4;f[61]=4;f[62]=4;
        // Compares every byte, so any change outside the four allowed offsets throws before the
        // write.
        for(int i=0;i<b.Length;i++) if(i!=16&&i!=18&&i!=61&&i!=62&&b[i]!=f[i]) throw new InvalidDataException("VTF change outside the dimension whitelist.");
        // The candidate must match FixedSha before the disk is touched.
        if(Hash(f)!=FixedSha) throw new InvalidDataException("Corrected VTF hash differs from the independently prepared candidate.");
        // The temp file sits in root beside the target, keeping File.Replace on one volume.
        string tmp=Path.Combine(root,"_ma_vtf_"+Guid.NewGuid().ToString("N")+".tmp");
        // CreateNew throws if the temp name already exists. After the replace, the file is re-read
        // and must hash to FixedSha.
        try{using(var fs=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None))fs.Write(f,0,f.Length);File.Replace(tmp,path,null);if(Hash(File.ReadAllBytes(path))!=FixedSha)throw new IOException("Staged corrected VTF verification failed.");}
        finally{if(File.Exists(tmp))File.Delete(tmp);}
        // These fields are updated only after the write has been verified.
        LastFixedFiles.Add(Relative); LastReport="VTF metadata compatibility: 1 private 1x1 DXT1 container normalized to4x4. Only bytes16,18,61,62 changed. Header96/data offsets96,104/mip count1/format13/file size112 retained. All16 compressed pixel bytes identical; source hardlinks broken before replacement.";
        LastManifestJson="{\"applied\":true,\"path\":\""+Relative+"\",\"source_sha256\":\""+OriginalSha+"\",\"fixed_sha256\":\""+FixedSha+"\",\"changed_byte_offsets\":[16,18,61,62],\"header_bytes\":96,\"lowres_data_offset\":96,\"main_data_offset\":104,\"mip_count\":1,\"format\":13,\"bytes\":112,\"pixel_payload_bytes\":16,\"pixel_payload_sha256\":\""+PixelSha+"\",\"pixel_bytes_identical\":true,\"uniform_dxt_indices\":true}";
    }
}
