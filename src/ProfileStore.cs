/*
 * Keeps up to ten named player profiles in one JSON file and defines the match settings with their
 * allowed ranges. The constructor loads at once. A missing file is seeded with a profile in slot 0
 * and saved, while an unreadable one sets Error, after which Save and Create refuse so that file
 * is not overwritten. Saving writes a temporary file, backs up the current file to .bak, and then
 * copies the new content into place.
 */
using System;
using System.IO;
using UnityEngine;

namespace ElementsCombat
{
    [Serializable]
    public class Profile
    {
        public string name;
        public Element element;
        public int victories;

        public Profile(string n, Element e) { name = n; element = e; }
    }

    [Serializable]
    public class ProfileBook
    {
        public Profile[] slots = new Profile[10];
    }

    public sealed class ProfileStore
    {
        readonly string file;
        public ProfileBook Book { get; private set; }
        public string Error { get; private set; } = "";

        public ProfileStore(string root = null)
        {
            file = Path.Combine(root ?? Application.persistentDataPath, "profiles-v1.json");
            Load();
        }

        void Load()
        {
            Book = new ProfileBook();
            if (!File.Exists(file))
            {
                Book.slots[0] = new Profile("Nara", Element.Agua);
                Save();
                return;
            }
            try
            {
                ProfileBook loaded = JsonUtility.FromJson<ProfileBook>(File.ReadAllText(file));
                if (loaded == null || loaded.slots == null || loaded.slots.Length != 10)
                    throw new Exception("Formato inválido");
                Book = loaded;
                // Slots with a blank name are cleared to null, so Create treats them as free.
                for (int i = 0; i < 10; i++)
                    if (Book.slots[i] != null && string.IsNullOrWhiteSpace(Book.slots[i].name))
                        Book.slots[i] = null;
            }
            catch (Exception ex)
            {
                Error = "No se pudo leer el guardado. Se conserva el archivo original. " + ex.Message;
            }
        }

        public bool Save()
        {
            // Error is never cleared within this class, so after any load or save failure every
            // later Save returns false.
            if (Error.Length > 0) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string temp = file + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(Book, true));
                if (File.Exists(file)) File.Copy(file, file + ".bak", true);
                File.Copy(temp, file, true);
                File.Delete(temp);
                return true;
            }
            catch (Exception ex)
            {
                Error = "No se pudo guardar: " + ex.Message;
                return false;
            }
        }

        public bool Create(int slot, string name, Element element)
        {
            if (slot < 0 || slot >= 10 || (Book.slots[slot] != null && !string.IsNullOrWhiteSpace(Book.slots[slot].name)) ||
                string.IsNullOrWhiteSpace(name) || Error.Length > 0) return false;
            // The name is trimmed and cut to 18 characters. If Save then fails, the profile stays
            // in memory but Error blocks further saves.
            Book.slots[slot] = new Profile(name.Trim().Substring(0, Math.Min(name.Trim().Length, 18)), element);
            return Save();
        }
    }

    [Serializable]
    public class MatchConfig
    {
        public int mode, bots = 3, map, minutes = 3, rounds = 3, difficulty = 1;
        public bool training;
        public void Clamp()
        {
            // The upper bounds for mode, map and difficulty match the lengths of Catalog's lists
            // (2, 2 and 3 entries). For example, bots 0 becomes 1 and minutes 9 becomes 5.
            mode = Mathf.Clamp(mode, 0, 1); bots = Mathf.Clamp(bots, 1, 3); map = Mathf.Clamp(map, 0, 1);
            minutes = Mathf.Clamp(minutes, 1, 5); rounds = Mathf.Clamp(rounds, 1, 5); difficulty = Mathf.Clamp(difficulty, 0, 2);
        }
    }
}
