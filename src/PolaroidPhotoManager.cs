/*
 * Stores camera photos as PNG files in a SavedPhotos folder, with a JSON index listing their
 * paths, which of them have been developed, and their titles. Every change to a photo, title or
 * development flag is written to memory first and then to the index through TrySavePhotoPaths. If
 * that write fails, the in-memory change is rolled back, so what callers see matches what reloads.
 * LoadPhotoPaths rebuilds the state from the index, its .bak copy or a legacy savedPhotos.json,
 * and drops any entry whose file no longer exists. The gallery list hides the two paths stored
 * under the wall-photo keys and maps gallery slots back to saved indices when deleting.
 */
using UnityEngine;
using System.IO;
using System;
using System.Collections.Generic;

public class PolaroidPhotoManager : MonoBehaviour
{
    /// <summary>
    /// The order of this list is the order of the saved index, and TryDeletePhotoAt uses positions
    /// in it. LoadPhotoPaths replaces the list instance, which also invalidates the gallery cache.
    /// </summary>
    public List<string> savedPhotoPaths = new List<string>();
    private string photoFolderPath;
    private string photoPathsFile;

    void Awake()
    {
        photoFolderPath = Path.Combine(CardenSave.PersistentDataPath, "SavedPhotos");
        photoPathsFile = Path.Combine(CardenSave.PersistentDataPath, "photoPaths.json");
        LoadPhotoPaths();
    }
    
    public void SavePhoto(Texture2D texture)
    {
        TrySavePhoto(texture);
    }

    public bool TrySavePhoto(Texture2D texture)
    {
        // Refuses new photos once MaxSavedPhotos is reached.
        if (texture == null || !CanSavePhoto) return false;
        try { return TrySaveEncodedPhoto(texture.EncodeToPNG()); }
        catch (Exception e)
        {
            Debug.LogWarning("Could not encode photo: " + e.Message);
            return false;
        }
    }

    // A written file is removed again if its index entry cannot be saved.
    public bool TrySaveEncodedPhoto(byte[] bytes)
    {
        if (CardenSave.WritesSuspended) return false;
        if (bytes == null || bytes.Length == 0 || !CanSavePhoto) return false;
        string path = null;
        try
        {
            Directory.CreateDirectory(photoFolderPath);
            // A new GUID per file keeps names unique, so an existing photo is never overwritten.
            path = Path.Combine(photoFolderPath, "photo_" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, bytes);
            savedPhotoPaths.Add(path);
            if (TrySavePhotoPaths()) return true;
        }
        catch (Exception e) { Debug.LogWarning("Could not save photo: " + e.Message); }
        // Reached on any failure after the file path was chosen. The path leaves the list and the
        // written file is deleted, so no unindexed image is left behind.
        if (path != null)
        {
            savedPhotoPaths.Remove(path);
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { Debug.LogWarning("Could not remove unfinished photo: " + e.Message); }
        }
        return false;
    }
    
    public void SavePhotoPaths()
    {
        TrySavePhotoPaths();
    }

    public bool TrySavePhotoPaths()
    {
        if (CardenSave.WritesSuspended) return false;
        // Writes to a uniquely named temporary file first, so a failed write cannot truncate the
        // current index.
        string temporary = photoPathsFile + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(photoPathsFile));
            // Version 3 records developed paths and only the non-empty titles, each paired with
            // its path.
            var wrapper = new StringListWrapper { version = 3, list = savedPhotoPaths, developed = savedPhotoPaths.FindAll(IsPhotoDeveloped), titles = new List<PhotoTitle>() };
            foreach (string titledPath in savedPhotoPaths)
                if (GetPhotoTitle(titledPath).Length > 0)
                    wrapper.titles.Add(new PhotoTitle { path = titledPath, title = GetPhotoTitle(titledPath) });
            File.WriteAllText(temporary, JsonUtility.ToJson(wrapper));
            // File.Replace swaps the file in and keeps the previous index as .bak, which
            // LoadPhotoPaths reads if the main file is unusable.
            if (File.Exists(photoPathsFile)) File.Replace(temporary, photoPathsFile, photoPathsFile + ".bak");
            else File.Move(temporary, photoPathsFile);
            return true;
        }
        catch (Exception e) { Debug.LogWarning("Could not save photo index: " + e.Message); }
        finally
        {
            // Removes the temporary file if the replace or move did not consume it.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception e) { Debug.LogWarning("Could not remove temporary photo index: " + e.Message); }
        }
        return false;
    }
    
    public void LoadPhotoPaths()
    {
        var loaded = new List<string>();
        var developed = new List<string>();
        var titles = new List<PhotoTitle>();
        int version;
        bool found = TryReadManifest(photoPathsFile, loaded, out version, developed, titles);
        // The backup is only read when the main index is missing or unreadable.
        if (!found) found = TryReadManifest(photoPathsFile + ".bak", loaded, out version, developed, titles);
        // Fall back to the legacy manifest only when no current index was usable.
        bool legacy = false;
        // A manifest with version 0, such as one without a version field, also pulls in legacy
        // entries, which merge into the same list without duplicates.
        if (!found || version < 1)
        {
            string legacyManifest = Path.Combine(Path.GetDirectoryName(photoPathsFile), "savedPhotos.json");
            legacy = TryReadManifest(legacyManifest, loaded, out version);
        }
        // If the main index exists but neither it, its backup nor the legacy file could be read,
        // the current in-memory state is kept instead of being replaced with an empty list.
        if (found || legacy || !File.Exists(photoPathsFile))
        {
            savedPhotoPaths = loaded;
            developedPhotos.Clear();
            photoTitles.Clear();
            // Titles and development flags for paths that were dropped, because their files are
            // gone, are discarded here.
            foreach (var title in titles)
                if (title != null && savedPhotoPaths.Contains(title.path)) photoTitles[title.path] = title.title ?? "";
            foreach (var path in developed)
                if (savedPhotoPaths.Contains(path)) developedPhotos.Add(path);
        }
    }

    /// <summary>
    /// Accepts a manifest that has either a list or a paths field and merges both into result.
    /// Blank entries, duplicates and entries whose files are missing are skipped. Any read or parse
    /// error returns false with version 0.
    /// </summary>
    private static bool TryReadManifest(string path, List<string> result, out int version, List<string> developed = null, List<PhotoTitle> titles = null)
    {
        version = 0;
        if (!File.Exists(path)) return false;
        try
        {
            var wrapper = JsonUtility.FromJson<StringListWrapper>(File.ReadAllText(path));
            if (wrapper == null || (wrapper.list == null && wrapper.paths == null)) return false;
            version = wrapper.version;
            if (wrapper.developed != null) developed?.AddRange(wrapper.developed);
            if (wrapper.titles != null) titles?.AddRange(wrapper.titles);
            foreach (var list in new[] { wrapper.list, wrapper.paths })
                if (list != null) foreach (var item in list)
                    if (!string.IsNullOrWhiteSpace(item) && File.Exists(item) && !result.Contains(item)) result.Add(item);
            return true;
        }
        catch (Exception e) { Debug.LogWarning("Could not read photo index: " + e.Message); return false; }
    }

    public string GetPhotoTitle(string path) => path != null && photoTitles.TryGetValue(path, out var t) ? t : "";

    // Titles share the same saved index as the image. A failed index write
    // leaves the previous name intact rather than temporarily displaying one that
    // would disappear on reload.
    public bool TrySetPhotoTitle(string path, string title)
    {
        if (path == null || !savedPhotoPaths.Contains(path)) return false;
        title = title ?? "";
        // i-- checks the same index again after a removal, so consecutive control characters are
        // all stripped. For example, "  Sunset\n at pier  " becomes "Sunset at pier" after the
        // trim.
        for (int i = 0; i < title.Length; i++) if (char.IsControl(title[i])) title = title.Remove(i--, 1);
        title = title.Trim();
        // Truncation is followed by TrimEnd so a cut at a space leaves no trailing blank.
        if (title.Length > MaxTitleLength) title = title.Substring(0, MaxTitleLength).TrimEnd();
        string old = GetPhotoTitle(path);
        // An unchanged title returns true without writing the index.
        if (title == old) return true;
        if (title.Length == 0) photoTitles.Remove(path); else photoTitles[path] = title;
        if (TrySavePhotoPaths()) return true;
        if (old.Length == 0) photoTitles.Remove(path); else photoTitles[path] = old;
        return false;
    }

    // Development is tracked per photo path. A failed index write rolls the path
    // back out, so a reported development always survives a restart.
    public bool IsPhotoDeveloped(string path) => path != null && developedPhotos.Contains(path);
    public bool TryDevelopPhoto(string path)
    {
        if (!savedPhotoPaths.Contains(path)) return false;
        // A photo that is already developed reports success without writing.
        if (!developedPhotos.Add(path)) return true;
        if (TrySavePhotoPaths()) return true;
        developedPhotos.Remove(path);
        return false;
    }
    public event Action<string> PhotoDeleted;
    /// <summary>
    /// The cap counts every saved photo, including the two on the walls.
    /// </summary>
    public bool CanSavePhoto => savedPhotoPaths != null && savedPhotoPaths.Count < MaxSavedPhotos;
    public const int MaxTitleLength = 40;
    public const int MaxSavedPhotos = 200;
    // The gallery shows every saved photo except the two hung on the walls.
    private readonly List<string> galleryPhotoPaths = new List<string>();
    /// <summary>
    /// Cache keys for GalleryPhotoPaths. -1 forces the first read to build the list.
    /// </summary>
    private int indexedCount = -1;
    private List<string> indexedPhotos;
    private string indexedLeft, indexedRight;
    public List<string> GalleryPhotoPaths
    {
        get
        {
            string left = CardenSave.GetString("HQ3.WallPhotos.Left", ""),
                right = CardenSave.GetString("HQ3.WallPhotos.Right", "");
            // The list is rebuilt when the saved list instance, its count, or either wall path
            // changes. Callers receive the cached list itself, which changes on the next rebuild.
            if (!ReferenceEquals(indexedPhotos, savedPhotoPaths) || indexedCount != savedPhotoPaths.Count ||
                indexedLeft != left || indexedRight != right)
            {
                galleryPhotoPaths.Clear();
                foreach (var path in savedPhotoPaths)
                    if (path != left && path != right) galleryPhotoPaths.Add(path);
                indexedPhotos = savedPhotoPaths; indexedCount = savedPhotoPaths.Count;
                indexedLeft = left; indexedRight = right;
            }
            return galleryPhotoPaths;
        }
    }

    // The gallery list excludes the two wall photos, so deleting through it must
    // translate that visible slot back to its saved path.
    public bool TryDeleteGalleryPhotoAt(int index)
    {
        var gallery = GalleryPhotoPaths;
        // A wall photo never appears in the gallery, so every gallery entry is found in
        // savedPhotoPaths.
        return index >= 0 && index < gallery.Count && TryDeletePhotoAt(savedPhotoPaths.IndexOf(gallery[index]));
    }

    public bool TryDeletePhotoAt(int index)
    {
        if (savedPhotoPaths == null || index < 0 || index >= savedPhotoPaths.Count) return false;
        string path = savedPhotoPaths[index];
        // Stage the file before the index can make it unreachable.
        string tombstone = path + ".delete-" + Guid.NewGuid().ToString("N");
        bool staged = false;
        try
        {
            // The file is renamed to a tombstone rather than deleted, so it can be moved back if
            // the index write fails.
            if (File.Exists(path)) { File.Move(path, tombstone); staged = true; }
            savedPhotoPaths.RemoveAt(index);
            if (!TrySavePhotoPaths())
            {
                savedPhotoPaths.Insert(index, path);
                if (staged) File.Move(tombstone, path);
                return false;
            }
            // Titles and development flags are cleared, and PhotoDeleted fires, only after the
            // index no longer contains the path.
            if (staged) File.Delete(tombstone);
            developedPhotos.Remove(path);
            photoTitles.Remove(path);
            PhotoDeleted?.Invoke(path);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not delete photo: " + e.Message);
            // The result follows the list. For example, if the index was saved but the tombstone
            // could not be deleted, the photo still counts as deleted and the event fires.
            bool removed = !savedPhotoPaths.Contains(path);
            if (removed) PhotoDeleted?.Invoke(path);
            return removed;
        }
    }

    // Photos are untrusted local files. A missing or corrupt photo is omitted
    // rather than allowed to fail the caller.
    public static Texture2D LoadPhotoTexture(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        Texture2D texture = null;
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // LoadImage resizes this 2x2 placeholder to the image's size. On failure the texture
            // is destroyed here, and on success the caller owns it and must destroy it.
            texture = new Texture2D(2, 2);
            if (ImageConversion.LoadImage(texture, bytes)) return texture;
        }
        catch (Exception e) { Debug.LogWarning("Could not read photo: " + e.Message); }
        if (texture != null) Destroy(texture);
        return null;
    }

    /// <summary>
    /// Unreadable photos are skipped, so the result can be shorter than savedPhotoPaths and indices
    /// do not line up. The caller owns the returned textures.
    /// </summary>
    public List<Texture2D> LoadSavedPhotosAsTextures()
    {
        var loaded = new List<Texture2D>();
        foreach (var path in savedPhotoPaths)
        {
            var texture = LoadPhotoTexture(path);
            if (texture != null) loaded.Add(texture);
        }
        return loaded;
    }

    [Serializable] public class PhotoTitle { public string path; public string title; }

    [Serializable] public class StringListWrapper
    {
        public int version;
        public List<string> list;
        /// <summary>
        /// Only read when loading. Saving fills list and leaves this field empty.
        /// </summary>
        public List<string> paths;
        public List<string> developed;
        public List<PhotoTitle> titles;
    }
    /// <summary>
    /// Both are keyed by the full file path, exactly as stored in savedPhotoPaths.
    /// </summary>
    private readonly HashSet<string> developedPhotos = new HashSet<string>();
    private readonly Dictionary<string, string> photoTitles = new Dictionary<string, string>();
}
