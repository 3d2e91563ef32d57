// Stand-in for the DLC reader (runtime/beatles-content.exe) that DlcInstaller.Import starts with
// the package, the extraction folder, the package id and the result file. Reading Xbox 360 packages
// whole is beyond this stand-in: it checks the package's magic, copies the package whole into the
// layout Import expects, cuts out its header area, and reports the package's display name.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

[DataContract] class DlcResult {
    [DataMember] public bool Ok;
    [DataMember] public string Name, Error;
    [DataMember] public long Bytes;
    [DataMember] public int Files;
}

static class DlcReader {
    // Under Mono the extended-length prefix \\?\ arrives as \?\; either form is dropped.
    static string Plain(string path) {
        foreach (string prefix in new[] { @"\\?\", @"\?\" }) if (path.StartsWith(prefix, StringComparison.Ordinal)) return path.Substring(prefix.Length);
        return path;
    }

    static int Main(string[] args) {
        string source = Plain(args[0]), target = Plain(args[1]), id = args[2], result = Plain(args[3]);
        byte[] head = new byte[0xA000]; int length;
        using (FileStream stream = File.OpenRead(source)) length = stream.Read(head, 0, head.Length);
        string magic = length < 4 ? "" : Encoding.ASCII.GetString(head, 0, 4);
        if (magic != "CON " && magic != "LIVE" && magic != "PIRS") {
            Write(result, new DlcResult { Error = "The file is not an Xbox 360 package (CON, LIVE or PIRS)." });
            return 1;
        }
        string content = Path.Combine(target, "0000000000000000", "454108B1", "00000002", id), headers = Path.Combine(target, "0000000000000000", "454108B1", "Headers", "00000002");
        Directory.CreateDirectory(content); Directory.CreateDirectory(headers);
        File.Copy(source, Path.Combine(content, Path.GetFileName(source)));
        using (FileStream header = File.Create(Path.Combine(headers, id + ".header"))) header.Write(head, 0, length);
        // The display name is UTF-16, big-endian, in the 0x80 bytes from 0x411.
        string name = length > 0x411 ? Encoding.BigEndianUnicode.GetString(head, 0x411, Math.Min(0x80, length - 0x411) & ~1).Split('\0')[0].Trim() : "";
        Write(result, new DlcResult { Ok = true, Name = name.Length == 0 ? Path.GetFileName(source) : name, Bytes = new FileInfo(source).Length, Files = 1 });
        return 0;
    }

    static void Write(string path, DlcResult value) {
        using (FileStream stream = File.Create(path)) new DataContractJsonSerializer(typeof(DlcResult)).WriteObject(stream, value);
    }
}
