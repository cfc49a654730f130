/*
 * Moves files into an encrypted store under the program folder and back again. Add encrypts the
 * file with the installation's AES key, writes a text description beside it, and only then deletes
 * the original. All rebuilds the items from the description files. Restore decrypts the file to
 * its original path and then calls Delete to remove both stored files, which are named by the
 * item's Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>Файл в карантине.</summary>
public class QItem
{
    public string Id, Path;
    public DateTime Date;
    public long Size;
    public List<string> Reasons = new List<string>();
}

/// <summary>Карантин: файлы хранятся зашифрованными (AES) в Home\quarantine — &lt;id&gt;.bin и описание &lt;id&gt;.txt.</summary>
public static class Quarantine
{
    static string Dir { get { string d = Path.Combine(Engine.Home, "quarantine"); Directory.CreateDirectory(d); return d; } }

    /// <summary>Ключ AES этой установки (создаётся при первом обращении).</summary>
    static byte[] Key()
    {
        string f = Path.Combine(Dir, "key");
        // The key file is created once with 32 random bytes, an AES-256 key, and is read back on
        // every call. If it is lost, the stored files can no longer be decrypted.
        if (!File.Exists(f))
            using (var rng = RandomNumberGenerator.Create()) { byte[] k = new byte[32]; rng.GetBytes(k); File.WriteAllBytes(f, k); }
        return File.ReadAllBytes(f);
    }

    public static QItem Add(string path, IEnumerable<string> reasons)
    {
        // Id is the local time to the second plus six hex characters of a new GUID, so two files
        // added in the same second still get different names. The size is read before anything is
        // written, so a missing file throws here.
        var q = new QItem { Id = DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                            Path = System.IO.Path.GetFullPath(path), Date = DateTime.Now, Size = new FileInfo(path).Length };
        q.Reasons.AddRange(reasons);
        string bin = Path.Combine(Dir, q.Id + ".bin"), meta = Path.Combine(Dir, q.Id + ".txt");
        try
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key(); aes.GenerateIV();
                using (var src = File.OpenRead(path))
                using (var dst = File.Create(bin))
                {
                    // The random IV is written as the first bytes of the .bin file. Restore reads
                    // those 16 bytes, the AES block size, back from there.
                    dst.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(dst, aes.CreateEncryptor(), CryptoStreamMode.Write)) src.CopyTo(cs);
                }
            }
            var lines = new List<string> { "path=" + q.Path, "date=" + q.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), "size=" + q.Size };
            lines.AddRange(q.Reasons.Select(r => "reason=" + r.Replace('\r', ' ').Replace('\n', ' ')));
            File.WriteAllLines(meta, lines, Encoding.UTF8);
            // The original is deleted only after the encrypted copy and its description have been
            // written. Its attributes are reset first so that a read-only file can be deleted.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        catch
        {
            // On any failure, the partial .bin and .txt files are removed and the error is
            // rethrown; the original stays where it was.
            File.Delete(bin); File.Delete(meta);
            throw;
        }
        return q;
    }

    /// <summary>Всё содержимое карантина, новые сначала.</summary>
    public static List<QItem> All()
    {
        var list = new List<QItem>();
        // Items are rebuilt from the .txt files alone. Lines without '=' and unknown keys are
        // ignored, and a bad date or size leaves the default value.
        foreach (string f in Directory.GetFiles(Dir, "*.txt"))
        {
            var q = new QItem { Id = Path.GetFileNameWithoutExtension(f) };
            foreach (string l in File.ReadAllLines(f, Encoding.UTF8))
            {
                int i = l.IndexOf('=');
                if (i < 0) continue;
                string k = l.Substring(0, i), v = l.Substring(i + 1);
                if (k == "path") q.Path = v;
                else if (k == "date") DateTime.TryParseExact(v, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out q.Date);
                else if (k == "size") long.TryParse(v, out q.Size);
                else if (k == "reason") q.Reasons.Add(v);
            }
            list.Add(q);
        }
        // Newest items come first. Items with the same date are ordered by Id, which begins with
        // the timestamp.
        return list.OrderByDescending(q => q.Date).ThenByDescending(q => q.Id).ToList();
    }

    /// <summary>Возвращает файл на прежнее место байт в байт и убирает его из карантина.</summary>
    public static void Restore(QItem q)
    {
        string bin = Path.Combine(Dir, q.Id + ".bin");
        Directory.CreateDirectory(Path.GetDirectoryName(q.Path));
        // Restore never overwrites anything: an existing file at the old path stops it, and the
        // output file is opened with CreateNew.
        if (File.Exists(q.Path)) throw new IOException("На месте файла уже есть другой: " + q.Path);
        try
        {
            using (Aes aes = Aes.Create())
            using (var src = File.OpenRead(bin))
            {
                byte[] iv = new byte[16];
                src.Read(iv, 0, iv.Length);
                aes.Key = Key(); aes.IV = iv;
                using (var cs = new CryptoStream(src, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var dst = new FileStream(q.Path, FileMode.CreateNew)) cs.CopyTo(dst);
            }
        }
        catch
        {
            try { File.Delete(q.Path); } catch { }
            throw;
        }
        // The stored copy is removed only after decryption has finished. A failed restore deletes
        // the partial output and keeps the item in the store.
        Delete(q);
    }

    /// <summary>Удаляет файл из карантина навсегда.</summary>
    public static void Delete(QItem q)
    {
        File.Delete(Path.Combine(Dir, q.Id + ".bin"));
        File.Delete(Path.Combine(Dir, q.Id + ".txt"));
    }
}
