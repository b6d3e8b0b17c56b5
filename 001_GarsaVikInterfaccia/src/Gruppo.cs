/*
 * Shows a party panel. Once a second, Tick sends the local player's name, health, stamina,
 * horizontal position and death flag to everyone over a routed RPC, and Receive stores packets
 * from other players in _friends. Draw also adds nearby players who send nothing, using their live
 * player objects, and marks their stamina as unknown. It then lists every entry refreshed in the
 * last 5 seconds, sorted by name, with health bars, distance and a bearing arrow. Tick must run
 * before Receive can fire, because it registers the handler on each new ZRoutedRpc instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    // Quadro Gruppo: ogni secondo invio il mio nome+salute+stamina+posizione a
    // TUTTI (rotta Everybody) e mostro gli stessi dati dei compagni. Chi non ha
    // il mod non rivela la stamina, ma compare lo stesso accanto ai compagni:
    // nome, salute, distanza e freccia.
    internal static class Gruppo
    {
        /// <summary>
        /// One party member as the panel shows it. Hp and St of -1 mean unknown, which skips that
        /// bar. Seen is an unscaled-time stamp used both for expiry and to tell senders from
        /// non-senders.
        /// </summary>
        private sealed class Friend
        {
            public string Name;
            public float Hp = -1f, St = -1f;
            public Vector3 Pos;
            public bool HasPos, Dead;
            public float Seen;
        }

        private const string Rpc = "EVDAVIO_Gruppo";
        /// <summary>
        /// Keyed by player name without regard to case, so packets and the player list that differ
        /// only in case update the same entry.
        /// </summary>
        private static readonly Dictionary<string, Friend> _friends = new Dictionary<string, Friend>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Friend> _show = new List<Friend>();
        private static Type _tRouted, _tPkg;
        /// <summary>
        /// A new or vanished instance clears _friends, so stale entries from an earlier connection
        /// are not shown.
        /// </summary>
        private static object _registeredOn; // l'istanza ZRoutedRpc su cui ho registrato
        private static float _nextSend;

        private static bool NetTypes()
        {
            if (_tRouted == null) _tRouted = AccessTools.TypeByName("ZRoutedRpc");
            if (_tPkg == null) _tPkg = AccessTools.TypeByName("ZPackage");
            return _tRouted != null && _tPkg != null;
        }

        private static object Routed()
        {
            PropertyInfo p = AccessTools.Property(_tRouted, "instance");
            return p != null ? p.GetValue(null, null) : null;
        }

        internal static void Tick()
        {
            // Returns early while the routed RPC types cannot be resolved by name, so nothing is
            // registered or sent until both exist.
            if (!Plugin.CfgGruppo.Value) return;
            if (!NetTypes()) return;
            object r = Routed();
            if (r == null)
            {
                _registeredOn = null;
                _friends.Clear();
                return;
            }
            if (!object.ReferenceEquals(r, _registeredOn))
            {
                _registeredOn = r;
                _friends.Clear();
                try { Register(r); }
                catch (Exception e) { Plugin.Warn("gruppo registra", e); }
            }
            // Unscaled time keeps the one-second send interval independent of the game's time
            // scale.
            float now = Time.unscaledTime;
            if (now < _nextSend) return;
            _nextSend = now + 1f;
            try { Send(r); }
            catch (Exception e) { Plugin.Warn("gruppo invia", e); }
        }

        private static void Register(object routed)
        {
            // Looks for a public generic Register with a single type parameter and closes it over
            // the package type. It binds Receive as Action<long, package> and registers it under
            // Rpc. If none is found, Game.Missing reports it.
            foreach (MethodInfo m in _tRouted.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "Register" || !m.IsGenericMethodDefinition) continue;
                if (m.GetGenericArguments().Length != 1) continue;
                MethodInfo gm = m.MakeGenericMethod(_tPkg);
                Type del = typeof(Action<,>).MakeGenericType(typeof(long), _tPkg);
                Delegate d = Delegate.CreateDelegate(del, typeof(Gruppo).GetMethod("Receive",
                    BindingFlags.NonPublic | BindingFlags.Static));
                gm.Invoke(routed, new object[] { Rpc, d });
                return;
            }
            Game.Missing("ZRoutedRpc.Register<T>");
        }

        private static void Send(object routed)
        {
            object me = Game.LocalPlayer;
            if (me == null) return;
            string name = Game.Call(me, "GetPlayerName") as string;
            if (string.IsNullOrEmpty(name)) return;
            object pkg = Activator.CreateInstance(_tPkg);
            Vector3 p = ((Component)me).transform.position;
            // The write order is the wire format and must match the read order in Receive: version
            // int 1, name, health, stamina, x, z, dead. Height is not sent.
            Write(pkg, 1);
            Write(pkg, name);
            Write(pkg, Mathf.Clamp01(Game.CallF(me, "GetHealthPercentage", 1f)));
            Write(pkg, Mathf.Clamp01(Game.CallF(me, "GetStaminaPercentage", 1f)));
            Write(pkg, p.x);
            Write(pkg, p.z);
            Write(pkg, Game.CallB(me, "IsDead"));
            FieldInfo f = AccessTools.Field(_tRouted, "Everybody");
            // If the Everybody field cannot be found, the target falls back to 0.
            long everybody = f != null ? (long)f.GetValue(null) : 0L;
            MethodInfo m = _tRouted.GetMethod("InvokeRoutedRPC", new Type[] { typeof(long), typeof(string), typeof(object[]) });
            if (m == null) { Game.Missing("ZRoutedRpc.InvokeRoutedRPC"); return; }
            m.Invoke(routed, new object[] { everybody, Rpc, new object[] { pkg } });
        }

        // Scrittura per tipo esatto.
        private static void Write(object pkg, object v)
        {
            // Picks the Write overload that matches the value's runtime type, so a boxed int,
            // float, bool or string reaches the matching Write. A value with no matching overload
            // is not written.
            MethodInfo m = _tPkg.GetMethod("Write", new Type[] { v.GetType() });
            if (m != null) m.Invoke(pkg, new object[] { v });
        }

        private static object Read(object pkg, string method)
        {
            // Calls a parameterless reader by name. A missing method or a bad cast throws, and
            // Receive catches and logs it.
            return _tPkg.GetMethod(method, Type.EmptyTypes).Invoke(pkg, null);
        }

        private static void Receive(long sender, object pkg)
        {
            try
            {
                if ((int)Read(pkg, "ReadInt") < 1) return; // versione del pacchetto
                string name = (string)Read(pkg, "ReadString");
                float hp = (float)Read(pkg, "ReadSingle");
                float st = (float)Read(pkg, "ReadSingle");
                float x = (float)Read(pkg, "ReadSingle");
                float z = (float)Read(pkg, "ReadSingle");
                bool dead = (bool)Read(pkg, "ReadBool");
                object me = Game.LocalPlayer;
                // Drops this client's own broadcast, because the routed target includes the
                // sender.
                if (me != null && string.Equals(Game.Call(me, "GetPlayerName") as string, name, StringComparison.OrdinalIgnoreCase)) return;
                Friend fr;
                if (!_friends.TryGetValue(name, out fr))
                {
                    fr = new Friend { Name = name };
                    _friends[name] = fr;
                }
                // Y is set to 0 because only x and z travel. Distances and bearings in Draw are
                // therefore horizontal.
                fr.Hp = hp; fr.St = st; fr.Pos = new Vector3(x, 0f, z); fr.HasPos = true;
                fr.Dead = dead; fr.Seen = Time.unscaledTime;
            }
            catch (Exception e) { Plugin.Warn("gruppo ricevi", e); }
        }

        // Chi non ha il mod non manda nulla: lo leggo dall'elenco dei giocatori,
        // così appare comunque tra i compagni con la stessa freccia.
        private static void AddNearbyWithoutMod(object me)
        {
            Type tp = Game.TPlayer;
            FieldInfo f = tp != null ? AccessTools.Field(tp, "s_players") : null;
            System.Collections.IEnumerable all = f != null ? f.GetValue(null) as System.Collections.IEnumerable : null;
            if (all == null) return;
            float now = Time.unscaledTime;
            foreach (object pl in all)
            {
                if (pl == null || ReferenceEquals(pl, me)) continue;
                string name = Game.Call(pl, "GetPlayerName") as string;
                if (string.IsNullOrEmpty(name)) continue;
                Friend fr;
                // An entry refreshed by a packet in the last 4 seconds belongs to a mod user and
                // is left alone. A sender silent for longer is overwritten from the player list
                // and loses its stamina.
                if (_friends.TryGetValue(name, out fr) && now - fr.Seen < 4f) continue; // ce l'ha la mod
                // TryGetValue leaves fr null when the name is new, so this creates the entry.
                if (fr == null)
                {
                    fr = new Friend { Name = name };
                    _friends[name] = fr;
                }
                fr.Hp = Mathf.Clamp01(Game.CallF(pl, "GetHealthPercentage", 1f));
                fr.St = -1f;
                fr.Pos = ((Component)pl).transform.position;
                fr.HasPos = true;
                fr.Dead = Game.CallB(pl, "IsDead");
                // Backdating by 3.5 s keeps the entry inside Draw's 5 s window. For the next 0.5
                // s, the 4 s test above treats it as fresh and skips it. After that it is
                // refreshed again from the player object.
                fr.Seen = now - 3.5f; // senza la mod non aggiorna: resta visibile
            }
        }

        internal static void Draw(object me, float W, float H)
        {
            if (me == null) return;
            AddNearbyWithoutMod(me);
            float now = Time.unscaledTime;
            _show.Clear();
            // Only entries refreshed within 5 seconds are drawn. Entries are never removed from
            // _friends here.
            foreach (Friend fr in _friends.Values) if (now - fr.Seen < 5f) _show.Add(fr);
            if (_show.Count == 0) return;
            _show.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            Vector3 mp = ((Component)me).transform.position;
            Camera cam = Camera.main;
            Vector3 fwd = cam != null ? cam.transform.forward : Vector3.forward;
            // Camera yaw in degrees, measured from +z toward +x. Subtracting it turns the world
            // bearing into one relative to the view, so 0 points the arrow straight up.
            float camYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            const float CX = 18f;
            // Each row is 44 units tall (30 + 14) and the block is centred vertically: with 3 rows
            // and H = 600, rowY starts at 300 - 66 = 234.
            float rowY = H / 2f - _show.Count * (30f + 14f) / 2f;
            foreach (Friend fr in _show)
            {
                Color tint = Amici.ColorOf(fr.Name);
                // Low health needs a known value. For example, Hp 0.25 counts as low, but -1 does
                // not.
                bool low = !fr.Dead && fr.Hp >= 0f && fr.Hp < 0.30f;
                bool far = false;
                string dist = null;
                float bearing = 0f;
                if (fr.HasPos)
                {
                    Vector3 dv = new Vector3(fr.Pos.x - mp.x, 0f, fr.Pos.z - mp.z);
                    float d = dv.magnitude;
                    // Players farther than 150 m are drawn at 60% opacity.
                    far = d > 150f;
                    // For example, 1234.6 m shows as "1.2 km" and 87.4 m as "87 m".
                    dist = d >= 1000f ? (d / 1000f).ToString("0.0") + " km" : Mathf.RoundToInt(d) + " m";
                    bearing = Mathf.Atan2(dv.x, dv.z) * Mathf.Rad2Deg - camYaw;
                }
                Color prev = GUI.color;
                if (far) GUI.color = new Color(1f, 1f, 1f, 0.60f);
                Rect cr = new Rect(CX, rowY + 4f, 9f, 9f);
                GUI.DrawTexture(Ui.Grow(cr, 1.5f), Tex.Circle(Ui.C(8, 6, 4), Color.clear));
                GUI.DrawTexture(cr, Tex.Circle(tint, Color.clear));
                Color nameTint = (fr.Dead || low) ? Ui.C(255, 154, 134) : Ui.C(239, 227, 200);
                Ui.Text(new Rect(CX + 15f, rowY - 2f, 110f, 20f), fr.Name, 13.5f, nameTint, TextAnchor.MiddleLeft);
                if (dist != null)
                {
                    Rect ar = new Rect(CX + 176f - 9f, rowY + 4f, 9f, 9f);
                    Matrix4x4 old = GUI.matrix;
                    // The pivot is multiplied by Ui._scale before rotating. The matrix is saved
                    // and restored so that only the arrow is turned.
                    GUIUtility.RotateAroundPivot(bearing, ar.center * Ui._scale);
                    GUI.DrawTexture(ar, Tex.Triangle(0, Ui.C(216, 192, 138)));
                    GUI.matrix = old;
                    Ui.Text(new Rect(CX + 176f - 80f, rowY - 2f, 66f, 20f), dist, 11f, Ui.C(200, 186, 150), TextAnchor.MiddleRight);
                }
                if (fr.Dead)
                {
                    // A fallen player shows this label in place of both bars.
                    Ui.Text(new Rect(CX, rowY + 17f, 176f, 18f), "A  T E R R A", 11.5f, Ui.C(255, 138, 114), TextAnchor.MiddleLeft);
                }
                else
                {
                    if (fr.Hp >= 0f)
                    {
                        Rect br = new Rect(CX, rowY + 19f, 176f, 11f);
                        if (low)
                        {
                            // Pulses between 0.3 and 1.0 alpha at 6 radians per second. The far
                            // dimming is multiplied in.
                            float p = 0.65f + 0.35f * Mathf.Sin(now * 6f);
                            GUI.color = new Color(1f, 1f, 1f, (far ? 0.60f : 1f) * p);
                        }
                        Ui.BladeBar(br, fr.Hp, -1f, Ui.C(196, 90, 74), Ui.C(122, 36, 24), null);
                        // Undoes the pulse before the stamina bar, keeping only the far dimming.
                        GUI.color = far ? new Color(1f, 1f, 1f, 0.60f) : prev;
                    }
                    // Stamina is drawn only for mod users, because entries taken from the player
                    // list set St to -1.
                    if (fr.St >= 0f)
                        Ui.BladeBar(new Rect(CX, rowY + 31f, 176f, 8f), fr.St, -1f, Ui.C(226, 200, 121), Ui.C(155, 130, 64), null);
                }
                GUI.color = prev;
                // Advances by the 44-unit row height used to centre the block.
                rowY += 44f;
            }
        }
    }
}
