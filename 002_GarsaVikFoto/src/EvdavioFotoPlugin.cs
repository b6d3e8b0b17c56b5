/*
 * Records where the local player was whenever the screenshot shortcut is pressed, appending one
 * tab-separated line with the UTC time, the world name and the x/y/z position to a text file in
 * Unity's persistent data folder. Awake binds the key, sets the file path and prunes old lines.
 * Update polls the key each frame, debounces it and calls Mark. Mark resolves the game members by
 * reflection on first use. Prune reads the same five-column format that Mark writes, so the two
 * must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace GarsaVik.Foto
{
    // Annota, per ogni screenshot di Steam, il punto e il mondo in cui l'hai fatto.
    [BepInPlugin(Guid, Name, Version)]
    public class EvdavioFotoPlugin : BaseUnityPlugin
    {
        public const string Guid = "it.garsavik.ptdfoto";
        public const string Name = "EVDAVIO Foto";
        public const string Version = "1.0.0";

        /// <summary>
        /// Prune drops every line whose timestamp is older than this many days, once at startup.
        /// </summary>
        private const int KeepDays = 14;

        private ConfigEntry<KeyboardShortcut> _key;
        private string _file;
        /// <summary>
        /// Starting at -10 keeps the first press from falling inside the 0.5 second debounce
        /// window.
        /// </summary>
        private float _lastWrite = -10f;

        // Player.m_localPlayer e ZNet li leggiamo per nome, così il plugin resta
        // compilabile anche senza assembly_valheim accanto.
        private FieldInfo _localPlayer;
        private PropertyInfo _znetInstance;
        private MethodInfo _worldName;
        /// <summary>
        /// Makes Reflect run once. Members that failed to resolve stay null and are never looked up
        /// again.
        /// </summary>
        private bool _reflected;

        private void Awake()
        {
            _key = Config.Bind("Generale", "Tasto screenshot",
                new KeyboardShortcut(KeyCode.F12),
                "Lo stesso tasto che usi per gli screenshot di Steam (di solito F12).");
            _file = Path.Combine(Application.persistentDataPath, "evdavio-foto.txt");
            Prune();
            Logger.LogInfo(Name + " " + Version + ": posizioni degli screenshot in " + _file);
        }

        // Guardiamo il tasto a ogni frame; se la scorciatoia configurata non si
        // legge, si ripiega su F12.
        private void Update()
        {
            bool down;
            try
            {
                down = _key.Value.IsDown();
            }
            catch
            {
                down = Input.GetKeyDown(KeyCode.F12);
            }
            if (!down) return;
            // Debounce: un piccolo respiro tra due pressioni ravvicinate.
            if (Time.unscaledTime - _lastWrite < 0.5f) return;
            // Set before Mark runs, so a press whose Mark throws still starts the debounce window.
            _lastWrite = Time.unscaledTime;

            try { Mark(); }
            catch (Exception e)
            {
                Logger.LogWarning("EVDAVIO Foto: posizione non annotata (" + e.Message + ")");
            }
        }

        private void Reflect()
        {
            if (_reflected) return;
            _reflected = true;
            // Without the throwOnError overload, an unknown type or an unloaded assembly yields
            // null instead of an exception.
            var player = Type.GetType("Player, assembly_valheim");
            var znet = Type.GetType("ZNet, assembly_valheim");
            if (player != null)
                _localPlayer = player.GetField("m_localPlayer", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (znet != null)
            {
                _znetInstance = znet.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                _worldName = znet.GetMethod("GetWorldName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
        }

        private void Mark()
        {
            Reflect();
            // A missing field, a null player or a non-Component value all end up as null here.
            var p = _localPlayer?.GetValue(null) as Component;
            if (p == null) return; // nessun giocatore: niente punto
            var pos = p.transform.position;
            string world = "";
            try
            {
                var z = _znetInstance?.GetValue(null, null);
                // If ZNet is unavailable or the call throws, the world stays blank but the line is
                // still written.
                if (z != null && _worldName != null) world = _worldName.Invoke(z, null) as string ?? "";
            }
            catch { world = ""; }

            // Invariant culture keeps dots as decimal separators, so only tabs split the columns.
            // For example, x = 12.345 is written as 12.3.
            var line = string.Join("\t", new[]
            {
                DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Clean(world),
                pos.x.ToString("0.0", CultureInfo.InvariantCulture),
                pos.y.ToString("0.0", CultureInfo.InvariantCulture),
                pos.z.ToString("0.0", CultureInfo.InvariantCulture),
            });
            File.AppendAllText(_file, line + Environment.NewLine);
        }

        /// <summary>
        /// Stops a world name from adding columns or breaking the line in two.
        /// </summary>
        private static string Clean(string s) =>
            s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

        // Senza pulizia il file crescerebbe per sempre.
        private void Prune()
        {
            try
            {
                if (!File.Exists(_file)) return;
                var cutoff = DateTime.UtcNow.AddDays(-KeepDays);
                var lines = File.ReadAllLines(_file);
                var keep = new List<string>();
                foreach (var line in lines)
                {
                    var parts = line.Split('\t');
                    // Lines with fewer than five columns are discarded.
                    if (parts.Length < 5) continue;
                    DateTime when;
                    // RoundtripKind keeps the UTC kind of the "o" timestamp, so it compares
                    // correctly with the UTC cutoff. Lines with unparseable dates are dropped.
                    if (DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when) && when >= cutoff)
                        keep.Add(line);
                }
                // The file is rewritten only when at least one line was removed.
                if (keep.Count != lines.Length) File.WriteAllLines(_file, keep.ToArray());
            }
            catch (Exception e)
            {
                Logger.LogWarning("EVDAVIO Foto: pulizia del file non riuscita (" + e.Message + ")");
            }
        }
    }
}
