/*
 * Turns game messages and status effects into notification data that a drawing layer reads each
 * frame. Avvisi.TopLeft sorts each incoming message into one of four outcomes: a skill card, a
 * harvest chip, a repeat counted on a live generic card, or a new card. A message belonging to a
 * known status is swallowed instead, because the status card already covers it. Cards wait in the
 * shared Cards list with Born below zero until Tick gives them a free slot. They then live for
 * Life seconds and fade for Ui.FadeOut before removal. Stati.Poll, throttled to every 0.15 s,
 * rebuilds Buffs and keeps one card per known status effect in States, and visible states reduce
 * the slots Tick hands out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    /// <summary>
    /// Born below zero marks a card still waiting in the queue, and Gone below zero marks one that
    /// is not fading. A card moves queued → shown → fading → removed as Tick and Stati.Poll set
    /// these two fields.
    /// </summary>
    internal sealed class Card
    {
        public Kind Kind;
        public string Key;
        public string Title;
        public string Sub;
        public string Right;        // valore a destra: "8", "23 s", "×2"
        public bool RightSmall;
        public Sprite Icon;
        public float Progress = -1f; // barra sotto la riga, da 0 a 1
        public string Theme = "base";
        public float Born = -1f;     // tempo di Time.time in cui ha iniziato a vivere
        public float Gone = -1f;     // quando è iniziata la sparizione
        public float Life;           // quanto resta prima di sparire (oggetti, messaggi)
        public int Count = 1;        // quante volte si è accumulato
        public bool Pulse;
    }

    /// <summary>
    /// One entry per status effect not shown as a state card; Stati.AddBuff rebuilds the list on
    /// every poll. Left and Total are seconds, both 0 when the effect has no duration.
    /// </summary>
    internal sealed class Buff
    {
        public string Key;
        public string Name;
        public Sprite Icon;
        public float Left;
        public float Total;
    }

    // Contatore del raccolto: una riga per ogni oggetto, solo mentre stai prendendo.
    internal sealed class Chip
    {
        public string Name;
        public Sprite Icon;
        public int Count;
        /// <summary>
        /// Born is set when the first item of this name arrives; Last moves on every further pickup
        /// and decides when Tick drops the row.
        /// </summary>
        public float Born;
        public float Last;
    }

    internal static class Avvisi
    {
        // $msg_skillup dice solo "$skill_2: 52": qui legge il nome e il livello in un colpo solo.
        private static readonly Regex SkillRe = new Regex(@"^\s*\$msg_skillup\s+\$skill_([A-Za-z0-9_]+)\s*:\s*(\d+)");

        // Le abilità aggiunte da altre mod non hanno un nome nella lingua del gioco e cadevano su
        // "Abilità": così ogni livello alzato era lo stesso riquadro.
        private static readonly Dictionary<string, string> ModSkills = new Dictionary<string, string>
        {
            { "638", "Vitalità" },
        };

        /// <summary>
        /// Kept oldest first: Tick promotes queued cards in list order, so a new card waits behind
        /// older ones.
        /// </summary>
        internal static readonly List<Card> Cards = new List<Card>();
        internal static readonly List<Chip> Chips = new List<Chip>();
        /// <summary>
        /// One card per active status effect, created and updated by Stati.Poll; Tick only removes
        /// those whose fade has ended.
        /// </summary>
        internal static readonly List<Card> States = new List<Card>();
        internal static readonly List<Buff> Buffs = new List<Buff>();

        /// <summary>
        /// Null disables Log; Init sets it so on any file error, and it is also null before Init
        /// runs.
        /// </summary>
        private static string _registro;

        internal static void Init()
        {
            try
            {
                _registro = Path.Combine(Application.persistentDataPath, "evdavio-interfaccia-registro.txt");
                // Starts a fresh log once it passes 512 KB (524,288 bytes), so appended lines
                // cannot grow it without bound across sessions.
                if (File.Exists(_registro) && new FileInfo(_registro).Length > 512 * 1024) File.Delete(_registro);
            }
            catch { _registro = null; }
        }

        internal static void Log(string what, string text, int amount)
        {
            if (!Plugin.CfgRegistro.Value || _registro == null) return;
            try
            {
                // One record per line, tab-separated. Tabs and newlines in the text become spaces
                // so a message cannot split a record, and the amount column is added only when
                // nonzero.
                string riga = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "\t" + what + "\t" + (text ?? "").Replace("\t", " ").Replace("\n", " ")
                    + (amount != 0 ? "\t" + amount : "");
                File.AppendAllText(_registro, riga + Environment.NewLine);
            }
            catch { }
        }

        // Oggetto raccolto o messaggio.
        internal static bool TopLeft(string raw, int amount, Sprite icon)
        {
            // Returns true when the message was taken over here, false when the option for its
            // kind is off. The order matters: skill messages first, then known status messages,
            // then items with an icon and a positive amount, and only the rest become generic
            // cards.
            string text = Game.Localize(raw ?? "");
            Log(amount != 0 ? "oggetto" : "messaggio", raw + (text != raw ? " => " + text : ""), amount);

            float now = Time.time;
            Match skill = SkillRe.Match(raw ?? "");
            if (skill.Success)
            {
                if (!Plugin.CfgAvvisi.Value) return false;
                // Group 1 is the skill id and group 2 the level. The pattern admits only digits
                // there, so Parse fails only on a value too large for an int.
                AddSkill(skill.Groups[1].Value, int.Parse(skill.Groups[2].Value, CultureInfo.InvariantCulture), icon);
                return true;
            }

            // Un malanno non si ripete ad ogni messaggio: il suo riquadro sta fra gli stati e
            // cambia solo quando il malanno cambia davvero.
            if (Plugin.CfgStati.Value && Stati.IsStateMessage(raw)) return true;

            if (amount > 0 && icon != null)
            {
                if (!Plugin.CfgOggetti.Value) return false;
                // The localized "$msg_added" prefix is removed so the chip is keyed by the item
                // name alone, letting pickups of the same item merge.
                AddChip(StripPrefix(text, Game.Localize("$msg_added")), icon, amount, now);
                return true;
            }

            if (!Plugin.CfgAvvisi.Value) return false;
            foreach (Card card in Cards)
            {
                // Un ripetersi dello stesso avviso ancora vivo lo conta, non ne apre un altro.
                if (card.Kind == Kind.Generic && card.Key == text && card.Gone < 0f && (card.Born < 0f || now - card.Born < card.Life))
                {
                    card.Count++;
                    card.Right = "×" + card.Count;
                    card.RightSmall = true;
                    // Pulls Born forward to at most 0.3 s ago, restarting the life timer. With
                    // Life 4 and a card born 3.5 s ago, Born becomes now − 0.3 and the card stays
                    // about 3.7 s more. Queued cards keep Born < 0 and only count.
                    if (card.Born >= 0f) card.Born = Math.Max(card.Born, now - 0.3f);
                    return true;
                }
            }
            // Starts queued (Born −1); Tick gives it a slot when one is free.
            Cards.Add(new Card { Kind = Kind.Generic, Key = text, Title = text, Icon = icon, Life = Plugin.CfgDurata.Value });
            return true;
        }

        // Una scoperta del diario del giocatore: compare come gli altri riquadri.
        internal static void Discovery(Sprite icon, string topic, string description)
        {
            // The key holds both localized texts, so only an identical discovery shares a key.
            string a = Game.Localize(topic ?? ""), b = Game.Localize(description ?? "");
            Log("scoperta", topic + " | " + description + " => " + a + " | " + b, 0);
            // The description becomes the title with the topic beneath; without a description the
            // topic alone is the title. The card lives 1.5 s longer than other cards.
            Cards.Add(new Card
            {
                Kind = Kind.Generic, Key = "scoperta:" + a + ":" + b,
                Title = string.IsNullOrEmpty(b) ? a : b,
                Sub = string.IsNullOrEmpty(b) ? null : a,
                Icon = icon, Theme = "discover", Life = Plugin.CfgDurata.Value + 1.5f,
            });
        }

        private static void AddSkill(string id, int level, Sprite icon)
        {
            // A lookup that comes back empty or still begins with "$" or "[" counts as
            // untranslated and falls back to ModSkills, then to the generic word.
            string name = Game.Localize("$skill_" + id.ToLowerInvariant());
            if (string.IsNullOrEmpty(name) || name.StartsWith("$") || name.StartsWith("["))
                name = ModSkills.TryGetValue(id, out string modName) ? modName : "Abilità";
            // Ogni venticinque livelli è un traguardo: un riquadro dorato non lo si perde.
            bool traguardo = level > 0 && level % 25 == 0;

            // −1 on any failure, which leaves the card without a bar. A level such as 50 is a
            // milestone: Milestone kind, gold theme and 2.5 s more life.
            float progress = SkillProgress(id);
            Cards.Add(new Card
            {
                Kind = traguardo ? Kind.Milestone : Kind.Generic,
                Key = "skill:" + id,
                Title = traguardo ? name + " · traguardo!" : name,
                Sub = traguardo ? "Hai raggiunto il livello " + level : "abilità migliorata",
                Right = level.ToString(CultureInfo.InvariantCulture),
                Progress = progress, Icon = icon,
                Theme = traguardo ? "gold" : "base",
                Life = traguardo ? Plugin.CfgDurata.Value + 2.5f : Plugin.CfgDurata.Value,
            });
            // Se era ancora in attesa, la versione nuova prende il suo posto.
            for (int i = Cards.Count - 2; i >= 0; i--)
                if (Cards[i].Key == Cards[Cards.Count - 1].Key && Cards[i].Born < 0f) Cards.RemoveAt(i);
        }

        // Percentuale verso il livello successivo, chiesta all'abilità stessa: la stessa che muove la
        // barretta del gioco, quindi vale per tutte le abilità senza tenere elenchi propri.
        private static float SkillProgress(string id)
        {
            try
            {
                // Every step goes through reflection, and any missing piece returns −1. A numeric
                // id becomes the enum value directly, while a name is parsed ignoring case; an
                // unknown name throws and lands in the catch.
                object sm = Game.Get(Game.LocalPlayer, "m_skills");
                if (sm == null) return -1f;
                Type st = Game.TSkills != null ? Game.TSkills.GetNestedType("SkillType", BindingFlags.Public | BindingFlags.NonPublic) : null;
                if (st == null) return -1f;
                object tipo = int.TryParse(id, out int n) ? Enum.ToObject(st, n) : Enum.Parse(st, id, true);
                MethodInfo get = Game.Method(sm.GetType(), "GetSkill", 1);
                if (get == null) return -1f;
                object abilita = get.Invoke(sm, new[] { tipo });
                if (abilita == null) return -1f;
                MethodInfo perc = Game.Method(abilita.GetType(), "GetLevelPercentage");
                if (perc == null) return -1f;
                // Clamped to 0..1, the range Progress uses for a bar.
                return Mathf.Clamp01(Game.Num(perc.Invoke(abilita, null)));
            }
            catch { return -1f; }
        }

        private static void AddChip(string name, Sprite icon, int amount, float now)
        {
            // The same name adds to the count and refreshes Last, keeping the row alive: pickups
            // of 3 and then 5 give one row of 8.
            foreach (Chip c in Chips)
                if (c.Name == name) { c.Count += amount; c.Last = now; return; }
            Chips.Add(new Chip { Name = name, Icon = icon, Count = amount, Born = now, Last = now });
            while (Chips.Count > 8) Chips.RemoveAt(0);
        }

        private static string StripPrefix(string text, string prefix)
        {
            text = (text ?? "").Trim();
            // Only stripped when the prefix really localized (no leading "$") and the text starts
            // with it, ignoring case. Spaces and a colon after it go too, so "P: X" and "P X" both
            // give "X".
            if (!string.IsNullOrEmpty(prefix) && !prefix.StartsWith("$") && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                text = text.Substring(prefix.Length).Trim().TrimStart(':').Trim();
            return text;
        }

        internal static void Tick()
        {
            float now = Time.time;
            // I malanni visibili tolgono fino a due posti agli avvisi.
            int visibili = Math.Max(1, Plugin.CfgMaxAvvisi.Value) - Math.Min(2, VisibleStates());
            // Floor of one slot. With four allowed and two or more visible states, 4 − 2 = 2; with
            // one allowed, 1 − 2 is raised back to 1.
            if (visibili < 1) visibili = 1;

            // The first pass counts cards on screen, shown or fading, and removes those whose fade
            // ended. The index steps back after RemoveAt so no card is skipped.
            int attivi = 0;
            for (int i = 0; i < Cards.Count; i++)
            {
                Card c = Cards[i];
                if (c.Born < 0f) continue;

                // Life is measured from Born, so it only starts running once a card leaves the
                // queue.
                if (c.Gone < 0f && now - c.Born > c.Life) c.Gone = now;
                if (c.Gone >= 0f && now - c.Gone > Ui.FadeOut) { Cards.RemoveAt(i); i--; continue; }
                attivi++;
            }
            // The second pass promotes queued cards in list order until slots are full; fading
            // cards still hold a slot until removed.
            foreach (Card c in Cards)
            {
                if (c.Born >= 0f || attivi >= visibili) continue;
                c.Born = now; attivi++;
            }
            for (int i = 0; i < Chips.Count; i++)
                if (now - Chips[i].Last > Plugin.CfgDurata.Value + Ui.FadeOut) { Chips.RemoveAt(i); i--; }

            for (int i = 0; i < States.Count; i++)
                if (States[i].Gone >= 0f && now - States[i].Gone > Ui.FadeOut) { States.RemoveAt(i); i--; }
        }

        internal static int Queued()
        {
            int n = 0;
            foreach (Card c in Cards) if (c.Born < 0f) n++;
            return n;
        }

        /// <summary>
        /// States not fading; Tick takes up to two card slots away for these.
        /// </summary>
        private static int VisibleStates()
        {
            int n = 0;
            foreach (Card c in States) if (c.Gone < 0f) n++;
            return n;
        }
    }

    internal static class Stati
    {
        // Per ogni malanno si tiene un riquadro solo, che si aggiorna e mostra il proprio consiglio
        // invece di accumularli uno sopra l'altro.
        private static readonly Dictionary<string, Info> Known = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase)
        {
            { "Burning",  new Info("fire",   "In fiamme!",      "allontanati dal fuoco o buttati in acqua", false, true) },
            { "Smoked",   new Info("smoke",  "Fumo · stai soffocando", "esci all'aperto o apri un buco nel tetto", false, false) },
            { "Poison",   new Info("poison", "Avvelenato",      "mangia o bevi una cura per il veleno") },
            { "Wet",      new Info("wet",    "Bagnato",         "la stamina si ricarica più lentamente · asciugati vicino al fuoco") },
            { "Cold",     new Info("cold",   "Freddo",          "trova un fuoco o un riparo") },
            { "Freezing", new Info("cold",   "Stai congelando", "trova un fuoco o un mantello caldo", false, true) },
            { "Frost",    new Info("cold",   "Gelo",            "sei rallentato dal gelo") },
            { "Tared",    new Info("tar",    "Catrame",         "sei rallentato · lavati in acqua") },
            { "Lightning", new Info("shock", "Folgorato",       "danno da fulmine") },
            { "Spirit",   new Info("spirit", "Spirito",         "danno spirituale") },
        };

        private sealed class Info
        {
            public string Theme, Title, Tip;
            public bool Good, Pulse;
            public Info(string theme, string title, string tip, bool good = false, bool pulse = false)
            { Theme = theme; Title = title; Tip = tip; Good = good; Pulse = pulse; }
        }

        /// <summary>
        /// Time.time before which Poll does nothing.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Known keys seen in this poll; any state card whose key is missing is set fading at the
        /// end.
        /// </summary>
        private static readonly HashSet<string> _seen = new HashSet<string>();

        // "$se_smoked_start": il prefisso è uguale per tutti, la riconoscibilità sta nel nome.
        internal static bool IsStateMessage(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            raw = raw.Trim();
            if (!raw.StartsWith("$se_", StringComparison.OrdinalIgnoreCase)) return false;
            // The name runs from index 4 to the next underscore: "$se_smoked_start" gives
            // "smoked", which matches "Smoked" ignoring case. Without a second underscore the
            // message is not a state message.
            int i = raw.IndexOf('_', 4);
            if (i < 0) return false;
            string name = raw.Substring(4, i - 4);
            foreach (KeyValuePair<string, Info> k in Known)
                if (string.Equals(k.Key, name, StringComparison.OrdinalIgnoreCase)
                    || (name.Equals("smoked", StringComparison.OrdinalIgnoreCase) && k.Key == "Smoked")) return true;
            return false;
        }

        internal static void Poll()
        {
            float now = Time.time;
            if (now < _next) return;
            // Work happens at most once every 0.15 s; calls in between return at once.
            _next = now + 0.15f;

            object player = Game.LocalPlayer;
            // Without a player every state card starts fading and the buff list empties.
            if (player == null) { EndAll(now); Avvisi.Buffs.Clear(); return; }
            object se = Game.Call(player, "GetSEMan");
            object list = se != null ? Game.Call(se, "GetStatusEffects") : null;

            // Both are rebuilt from scratch each poll, so an effect that ends simply stops
            // appearing.
            _seen.Clear();
            Avvisi.Buffs.Clear();
            foreach (object item in Game.Enumerate(list))
            {
                string key = Game.PrefabName(item);
                if (!Known.TryGetValue(key, out Info info))
                {
                    // Gli effetti non riconosciuti vanno fra i buff.
                    if (Plugin.CfgEffetti.Value) AddBuff(item, key);
                    continue;
                }
                // With state cards off, known effects are listed as buffs instead, if that option
                // is on.
                if (!Plugin.CfgStati.Value) { if (Plugin.CfgEffetti.Value) AddBuff(item, key); continue; }

                _seen.Add(key);
                float ttl = Game.Num(Game.Get(item, "m_ttl"));
                float time = Game.Num(Game.Get(item, "m_time"));

                // An existing card is updated in place so one effect never shows twice. A new card
                // is shown at once rather than queued, and is logged.
                Card card = Find(key);
                bool fresco = card == null;
                if (fresco)
                {
                    card = new Card { Kind = Kind.Status, Key = key, Theme = info.Theme,
                        Title = info.Title, Pulse = info.Pulse, Born = now, Icon = Game.Get(item, "m_icon") as Sprite };
                    Avvisi.States.Add(card);
                    Avvisi.Log("stato", key, 0);
                }

                // For a Good effect the card lives 6 s from its first appearance, then fades while
                // the effect lasts. Any other card that had begun fading is revived with Born
                // reset when its effect is seen again.
                if (info.Good)
                {
                    // Un effetto buono resta qualche secondo, poi se ne va.
                    if (fresco) card.Life = 6f;
                    if (now - card.Born > card.Life)
                    {
                        if (card.Gone < 0f) card.Gone = now;
                        continue;
                    }
                }
                else if (card.Gone >= 0f) { card.Gone = -1f; card.Born = now; }

                string sub = Plugin.CfgConsigli.Value ? info.Tip : null;
                // Quello che resta da prendere conta più del consiglio generico su che cosa fare.
                float left = Game.Num(Game.Get(item, "m_damageLeft"));
                // Damage left goes ahead of the tip: 12.3 left gives "-13 vita in tutto", followed
                // by the tip when tips are on.
                if (left >= 1f)
                    sub = "-" + Mathf.CeilToInt(left) + " vita in tutto" + (sub != null ? " · " + sub : "");
                card.Sub = sub;

                // With ttl 120 and time 25, rest is 95, giving "2 min" (ceil of 95/60) and a bar
                // of 0.79; rest 42.2 gives "43 s". No ttl means a full bar and no label.
                if (ttl > 0.01f)
                {
                    float rest = Mathf.Max(0f, ttl - time);
                    card.Progress = Mathf.Clamp01(rest / ttl);
                    card.Right = rest >= 90f ? Mathf.CeilToInt(rest / 60f) + " min" : Mathf.CeilToInt(rest) + " s";
                }
                else { card.Progress = 1f; card.Right = null; }
                card.RightSmall = true;
            }

            // Skipping cards already fading keeps their original fade start.
            foreach (Card card in Avvisi.States)
                if (!_seen.Contains(card.Key) && card.Gone < 0f) card.Gone = now;
        }

        private static void AddBuff(object se, string key)
        {
            string name = Game.Localize(Game.Get(se, "m_name") as string ?? "");
            Sprite icon = Game.Get(se, "m_icon") as Sprite;
            // Effects with neither a name nor an icon are not listed.
            if (string.IsNullOrEmpty(name) && icon == null) return;
            float ttl = Game.Num(Game.Get(se, "m_ttl"));
            float time = Game.Num(Game.Get(se, "m_time"));
            Avvisi.Buffs.Add(new Buff { Key = key, Name = name, Icon = icon,
                Total = ttl > 0.01f ? ttl : 0f, Left = ttl > 0.01f ? Mathf.Max(0f, ttl - time) : 0f });
        }

        private static Card Find(string key) { foreach (Card c in Avvisi.States) if (c.Key == key) return c; return null; }
        private static void EndAll(float now) { foreach (Card c in Avvisi.States) if (c.Gone < 0f) c.Gone = now; }
    }
}
