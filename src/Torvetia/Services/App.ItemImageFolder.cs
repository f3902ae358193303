using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torvetia.Data;
using App.Resources;

namespace Torvetia.Services;

/// <summary>
/// Папка картинок номенклатуры: выгрузка всех картинок в файлы под кодами позиций
/// и загрузка обратно с поиском позиции по коду или имени файла.
/// </summary>
public static class ItemImageFolder
{
    public const string Key = "Images.Folder";

    public static string DefaultFolder =>
        Path.Combine(Core.Services.AppPaths.DataRoot, StringTable.JF());

    public static string Folder(Torvetia.Core.Abstractions.ISettingsRepository settings)
    {
        var v = settings.Get(StringTable.CachedString17(), StringTable.Jf(), StringTable.CachedString19());
        // A blank setting falls back to the default folder; a set value is trimmed and passed
        // through MapLegacy.
        return string.IsNullOrWhiteSpace(v) ? DefaultFolder : Core.Services.AppPaths.MapLegacy(v.Trim());
    }

    static readonly string[] Exts = { StringTable.JG(), StringTable.JH(), StringTable.Jh(), StringTable.JI(), StringTable.Ji(), StringTable.JJ(), StringTable.Jj() };

    public class ImportResult
    {
        public int Set;
        public List<string> Unknown = new();   // путь - нет позиции с таким кодом или именем
        public List<string> Broken  = new();   // не картинка / битый файл
    }

    /// <summary>Все картинки из базы → файлы под кодом в folder. Возвращает (записано, пропущено дубликатом кода).</summary>
    public static KeyValuePair<int, int> Export(ItemImageRepository repo, string folder)
    {
        Directory.CreateDirectory(folder);
        int wrote = 0, dupes = 0;
        foreach (var row in repo.All())
        {
            if (row.Image is null || row.Image.Length == 0) continue;
            if (string.IsNullOrWhiteSpace(row.Code)) continue;
            var name = SafeName(row.Code.Trim());
            // Файл с таким кодом уже есть: берём первый, остальные считаем дубликатами.
            if (Exts.Any(e => File.Exists(Path.Combine(folder, name + e)))) { dupes++; continue; }
            // Files are always written with the first extension in the list, whatever the stored
            // image format.
            File.WriteAllBytes(Path.Combine(folder, name + StringTable.JG()), row.Image);
            wrote++;
        }
        return new KeyValuePair<int, int>(wrote, dupes);
    }

    /// <summary>Папка → картинки: по коду (или имени) находим позицию и кладём миниатюру.</summary>
    public static ImportResult Import(ItemImageRepository repo, string folder, int userId)
    {
        var res = new ImportResult();
        if (!Directory.Exists(folder)) return res;

        repo.KeyMaps(out var byCode, out var byName);

        // Совпадение кода важнее совпадения имени; файлы перебираются по алфавиту.
        var toSet = new Dictionary<int, string>();          // itemMainId → путь к файлу
        var assigned = new HashSet<int>();
        // Subfolders are included, and extensions are lowercased before the lookup.
        foreach (var path in Directory.EnumerateFiles(folder, StringTable.Jg(), SearchOption.AllDirectories)
                                      .Where(p => Exts.Contains(Path.GetExtension(p).ToLowerInvariant()))
                                      .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var stem = Path.GetFileNameWithoutExtension(path).Trim();
            if (byCode.TryGetValue(stem, out var id))
            {
                // Files are ordered alphabetically, so among several code matches for one item the
                // last one wins.
                toSet[id] = path;                     // файл по коду перекрывает совпадение по имени
                assigned.Add(id);
            }
            else if (byName.TryGetValue(stem, out id))
            {
                // Among name matches the alphabetically last one also wins, but only while no code
                // match has claimed the item.
                if (!assigned.Contains(id)) toSet[id] = path;
            }
            else res.Unknown.Add(Rel(folder, path));
        }

        foreach (var kv in toSet)
        {
            byte[]? thumb;
            // A file that fails to read or decode is reported as broken instead of stopping the
            // import.
            try { thumb = ImageTools.MakeThumbFromFile(kv.Value); }
            catch { res.Broken.Add(Rel(folder, kv.Value)); continue; }
            // Null comes back only for an empty file.
            if (thumb is null) { res.Broken.Add(Rel(folder, kv.Value)); continue; }
            repo.Set(kv.Key, thumb, userId);
            res.Set++;
        }
        return res;
    }

    static string SafeName(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    static string Rel(string folder, string path)
    {
        var root = folder.TrimEnd('\\', '/') + StringTable.CachedString115();
        // A path outside the folder is returned in full.
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path.Substring(root.Length) : path;
    }
}
