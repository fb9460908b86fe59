// Build-time MSBuild task (not part of Dratetra.OCR.dll): packs Dratetra.OCR.payload.zip in the
// format OcrRuntime reads, a "DRATETRA-OCR-PAYLOAD/1" manifest of path|size|sha256 lines plus the
// listed files. The rec model gets the recognition dictionary as its "character" metadata.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

public class BuildOcrPayload : Task
{
    [Required] public ITaskItem[] Files { get; set; }
    [Required] public string Dictionary { get; set; }
    [Required] public string OutputFile { get; set; }

    public override bool Execute()
    {
        var manifest = new StringBuilder("DRATETRA-OCR-PAYLOAD/1\n");
        string temp = OutputFile + ".tmp";
        using (var zip = new ZipArchive(File.Create(temp), ZipArchiveMode.Create))
        {
            foreach (ITaskItem item in Files)
            {
                string path = item.GetMetadata("PayloadPath");
                if (path.Length == 0)
                {
                    path = item.GetMetadata("PayloadDir") + Path.GetFileName(item.ItemSpec);
                }

                byte[] data = File.ReadAllBytes(item.ItemSpec);
                if (path == "models/ch_PP-OCRv4_rec_infer.onnx")
                {
                    data = AddMetadata(data, "character", File.ReadAllBytes(Dictionary));
                }

                using (var sha = SHA256.Create())
                {
                    manifest.Append(path).Append('|').Append(data.Length).Append('|')
                        .Append(BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant()).Append('\n');
                }

                // A fixed time keeps the payload hash, and so the user's cache directory, stable across rebuilds.
                ZipArchiveEntry zipEntry = zip.CreateEntry(path, CompressionLevel.Optimal);
                zipEntry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using (Stream entry = zipEntry.Open())
                {
                    entry.Write(data, 0, data.Length);
                }
            }

            byte[] text = Encoding.UTF8.GetBytes(manifest.ToString());
            ZipArchiveEntry manifestEntry = zip.CreateEntry("manifest");
            manifestEntry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using (Stream entry = manifestEntry.Open())
            {
                entry.Write(text, 0, text.Length);
            }
        }

        File.Copy(temp, OutputFile, true);
        File.Delete(temp);
        Log.LogMessage(MessageImportance.High, "OCR payload: " + OutputFile + " (" + Files.Length + " files)");
        return true;
    }

    // Appends one ModelProto.metadata_props entry (field 14, a StringStringEntryProto with
    // key = field 1 and value = field 2); protobuf merges repeated fields found at the end.
    private static byte[] AddMetadata(byte[] model, string key, byte[] value)
    {
        var entry = new List<byte>();
        byte[] k = Encoding.UTF8.GetBytes(key);
        Field(entry, 1, k);
        Field(entry, 2, value);
        var result = new List<byte>(model);
        Field(result, 14, entry.ToArray());
        return result.ToArray();
    }

    private static void Field(List<byte> output, int number, byte[] data)
    {
        Varint(output, (ulong)((number << 3) | 2));
        Varint(output, (ulong)data.Length);
        output.AddRange(data);
    }

    private static void Varint(List<byte> output, ulong value)
    {
        while (value >= 0x80)
        {
            output.Add((byte)(value | 0x80));
            value >>= 7;
        }

        output.Add((byte)value);
    }
}
