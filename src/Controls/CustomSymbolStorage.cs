/*
 * Keeps a list of custom symbols in memory and mirrors it to a JSON file in the per-user
 * application data folder. The constructor builds the file path and loads the file, and each add,
 * delete or update then rewrites the whole file through Save. Load and Save share the _saveBlocked
 * flag, which stops all saving after a load failure whose backup copy also failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PelsaTor.Controls
{
    public class CustomSymbolStorage
    {
        private List<CustomSymbol> _symbols = new List<CustomSymbol>();
        private string _storagePath;
        /// <summary>
        /// While true, Save returns at once, so the empty list set by a failed load never
        /// overwrites the file that could not be copied aside.
        /// </summary>
        private bool _saveBlocked;
        private const string STORAGE_FILENAME = "custom_symbols.json";

        public CustomSymbolStorage()
        {
            _storagePath = Path.Combine(
                System.Windows.Forms.Application.UserAppDataPath,
                STORAGE_FILENAME);
            Load();
        }

        public List<CustomSymbol> GetAllSymbols()
        {
            // Returns a new list sorted newest CreatedDate first, so reordering it does not change
            // the stored order.
            return _symbols.OrderByDescending(s => s.CreatedDate).ToList();
        }

        public void AddSymbol(CustomSymbol symbol)
        {
            if (symbol == null) return;
            _symbols.Add(symbol);
            Save();
        }

        public bool DeleteSymbol(string id)
        {
            var symbol = _symbols.FirstOrDefault(s => s.Id == id);
            if (symbol != null)
            {
                _symbols.Remove(symbol);
                Save();
                return true;
            }
            return false;
        }

        public void UpdateSymbol(CustomSymbol symbol)
        {
            // Matches by Id and copies only Name, InsertText and ImageBase64; an unknown Id
            // changes nothing and skips the save.
            var existing = _symbols.FirstOrDefault(s => s.Id == symbol.Id);
            if (existing != null)
            {
                existing.Name = symbol.Name;
                existing.InsertText = symbol.InsertText;
                existing.ImageBase64 = symbol.ImageBase64;
                Save();
            }
        }

        public void Save()
        {
            if (_saveBlocked) return;
            try
            {
                // The whole list is written each time, replacing the file's previous contents.
                string json = JsonConvert.SerializeObject(_symbols, Formatting.Indented);
                File.WriteAllText(_storagePath, json);
            }
            catch (Exception)
            {
                // Silently fail - not critical
            }
        }

        public void Load()
        {
            try
            {
                // Cleared first, so a later successful Load lets saving resume.
                _saveBlocked = false;
                if (File.Exists(_storagePath))
                {
                    string json = File.ReadAllText(_storagePath);
                    _symbols = JsonConvert.DeserializeObject<List<CustomSymbol>>(json) ?? new List<CustomSymbol>();
                }
            }
            catch (Exception)
            {
                // Any read or parse failure drops to an empty list; the existing file is first
                // copied aside, and if that copy fails, Save leaves the file untouched.
                _symbols = new List<CustomSymbol>();
                try
                {
                    // Overwrites any earlier backup with the same name.
                    File.Copy(_storagePath, _storagePath + ".bak", true);
                }
                catch (Exception)
                {
                    _saveBlocked = true;
                }
            }
        }
    }
}
