/*
 * This is the plugin's entry point. Awake binds every setting into static fields that the rest of
 * the mod reads, then initializes Game, Avvisi and the Harmony patches, in that order. Unity then
 * drives three loops on this object: Update polls states, the group and the notice queue;
 * LateUpdate hides the game's own HUD pieces after the game has updated them; OnGUI draws the
 * replacement interface. Each call is wrapped on its own, so a failing subsystem logs once and the
 * others keep running. Info and Warn write through the plugin's logger and do nothing before Awake
 * sets Instance.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia {
    /// <summary>
    /// The attribute takes its id, name and version from the constants below. BepInEx reads them to
    /// load the plugin and names the plugin's configuration file after the id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin {
        /// <summary>
        /// The id is also passed to new Harmony in Awake, so every patch from this plugin sits
        /// under it. Changing it also changes the configuration file name, so the settings start
        /// again from their defaults.
        /// </summary>
        public const string Guid = "it.garsavik.interfaccia";
        public const string Name = "EVDAVIO Interfaccia e Avvisi";
        public const string Version = "1.7.9";

        /// <summary>
        /// Set first thing in Awake. Until then Info and Warn drop their messages, because the
        /// logger is reached only through this instance.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Every setting lives in a static field, so the patches and the static drawing classes can
        /// read it without a plugin reference. All of them stay null until Awake binds them, and
        /// reading .Value before that throws. Patches.Apply is called only after the binds, and its
        /// prefixes read CfgBiomi and CfgScoperte.
        /// </summary>
        internal static ConfigEntry<bool> CfgBarraRapida;
        internal static ConfigEntry<bool> CfgGiorno;
        internal static ConfigEntry<bool> CfgFrecce;
        internal static ConfigEntry<bool> CfgPericolo;
        internal static ConfigEntry<bool> CfgNemici;
        internal static ConfigEntry<bool> CfgAmici;
        internal static ConfigEntry<bool> CfgBiomi;
        internal static ConfigEntry<bool> CfgBossFasce;
        internal static ConfigEntry<bool> CfgComfort;
        internal static ConfigEntry<bool> CfgInterazione;
        internal static ConfigEntry<bool> CfgTasti;
        internal static ConfigEntry<bool> CfgMinimappa;
        internal static ConfigEntry<bool> CfgInventario;
        internal static ConfigEntry<bool> CfgMappa;
        internal static ConfigEntry<bool> CfgGruppo;
        internal static ConfigEntry<bool> CfgDanni;
        internal static ConfigEntry<bool> CfgMirino;
        internal static ConfigEntry<bool> CfgBagliore;
        internal static ConfigEntry<bool> CfgTremolio;
        internal static ConfigEntry<bool> CfgNumeri;
        internal static ConfigEntry<bool> CfgScoperte;
        internal static ConfigEntry<bool> CfgAvvisi;
        internal static ConfigEntry<bool> CfgOggetti;
        internal static ConfigEntry<bool> CfgStati;
        internal static ConfigEntry<bool> CfgConsigli;
        internal static ConfigEntry<bool> CfgBussola;
        internal static ConfigEntry<bool> CfgBussolaAmici;
        internal static ConfigEntry<bool> CfgBussolaSegnaposti;
        internal static ConfigEntry<bool> CfgBarre;
        internal static ConfigEntry<bool> CfgEffetti;
        internal static ConfigEntry<bool> CfgBoss;
        internal static ConfigEntry<bool> CfgRegistro;
        /// <summary>
        /// Bind gets no accepted-value range for these numbers, so Value returns whatever the
        /// configuration file holds. The spans named in the descriptions, such as 0.5 to 2 for the
        /// sizes, are not checked in this class.
        /// </summary>
        internal static ConfigEntry<float> CfgMetaRiquadro;
        internal static ConfigEntry<float> CfgDistanzaRiquadro;
        internal static ConfigEntry<float> CfgMargineCostruzione;
        internal static ConfigEntry<float> CfgLarghezzaBarre;
        internal static ConfigEntry<float> CfgLarghezzaBussola;
        internal static ConfigEntry<float> CfgMargineBarre;
        internal static ConfigEntry<float> CfgMargineEffetti;
        internal static ConfigEntry<float> CfgDimensioneDanni;
        internal static ConfigEntry<float> CfgScala;
        internal static ConfigEntry<float> CfgDurata;
        internal static ConfigEntry<float> CfgAltezzaAvvisi;
        internal static ConfigEntry<int> CfgMaxAvvisi;

        /// <summary>
        /// Runs once, when BepInEx loads the plugin. The order matters: Instance first, then the
        /// settings, then Game, Avvisi and the patches. Hooks can fire as soon as Patches.Apply
        /// installs them, and they read both the settings and Avvisi.
        /// </summary>
        private void Awake() {
            Instance = this;
            // Each Bind takes a section, a key, a default and a description. When the file already
            // holds a value under the same section and key, that value wins over the default, so
            // renaming a section or key makes that entry start over from its default.
            CfgAvvisi = Config.Bind("Avvisi", "Attivi", true,
                "Messaggi in alto al centro al posto di quelli in alto a sinistra (abilità, traguardi, messaggi del gioco e delle altre mod).");
            CfgOggetti = Config.Bind("Avvisi", "Oggetti raccolti", true,
                "Oggetti raccolti come pillole raggruppate (Legno ×12).");
            CfgScoperte = Config.Bind("Avvisi", "Scoperte", true,
                "Le scoperte (nuovo materiale, nuova ricetta, nuovo pezzo da costruire) in alto al centro con bordo azzurro.");
            CfgMaxAvvisi = Config.Bind("Avvisi", "Massimo visibili", 4,
                "Quanti riquadri insieme al massimo; gli altri aspettano in coda.");
            CfgDurata = Config.Bind("Avvisi", "Durata (secondi)", 3.5f,
                "Quanto resta un avviso (i traguardi qualche secondo in più).");
            CfgAltezzaAvvisi = Config.Bind("Avvisi", "Margine in alto", 18f,
                "Distanza degli avvisi dal bordo in alto (su uno schermo alto 1080).");
            CfgStati = Config.Bind("Stati", "Attivi", true,
                "Un riquadro per fuoco, fumo, veleno, freddo, bagnato, catrame, fulmine, spirito.");
            CfgEffetti = Config.Bind("Stati", "Altri effetti a destra", true,
                "Gli altri effetti del gioco (riposato, idromele, potere attivo...) in alto a destra come medaglioni, al posto delle icone originali.");
            CfgMargineEffetti = Config.Bind("Stati", "Distanza effetti dal bordo destro", 230f,
                "Quanto stanno lontani dal bordo destro gli effetti, al minimo: se la minimappa è più larga si spostano da soli alla sua sinistra.");
            CfgConsigli = Config.Bind("Stati", "Consigli", true,
                "La riga di consiglio sotto lo stato (es. «buttati in acqua»).");
            CfgBussola = Config.Bind("Bussola", "Attiva", true,
                "Bussola in alto al centro con N E S O, amici e segnaposti della mappa (si spegne con la mappa grande e i menu).");
            CfgBussolaAmici = Config.Bind("Bussola", "Amici", true,
                "Gli amici online sulla bussola (solo chi ha acceso «visibile sulla mappa» nel gioco).");
            CfgBussolaSegnaposti = Config.Bind("Bussola", "Segnaposti", true,
                "I segnaposti della mappa: i tuoi, la tomba, il letto, i boss, le segnalazioni.");
            CfgLarghezzaBussola = Config.Bind("Bussola", "Larghezza", 640f, "Larghezza della bussola (su uno schermo alto 1080).");
            CfgBarre = Config.Bind("Barre", "Attive", true,
                "In basso al centro: cibi e potere, poi vita, eitr, stamina e peso, al posto delle barre del gioco.");
            CfgNumeri = Config.Bind("Barre", "Numeri", true,
                "Mostra i punti (es. 54 / 120) dentro le barre di stamina, eitr e adrenalina, anche in quella sotto il mirino.");
            CfgLarghezzaBarre = Config.Bind("Barre", "Larghezza barre", 380f,
                "Larghezza delle barre in basso al centro (su uno schermo alto 1080). Più larghe di circa 400 finiscono sotto i tasti che il gioco scrive in basso a destra sugli schermi 16:9.");
            CfgMetaRiquadro = Config.Bind("Costruzione", "Metà larghezza del riquadro", 250f,
                "Metà della larghezza del riquadro del pezzo che il gioco mostra in basso al centro col martello.");
            CfgDistanzaRiquadro = Config.Bind("Costruzione", "Distanza dal riquadro", 70f,
                "Spazio tra il riquadro del pezzo e le barre ai suoi lati.");
            CfgMargineCostruzione = Config.Bind("Costruzione", "Margine in basso", 84f,
                "Distanza delle barre dal bordo in basso in costruzione (sopra la riga dei tasti).");
            // Entries of the same section are bound in scattered places here. The first argument,
            // not the position in this method, decides which section an entry lands in.
            CfgMargineBarre = Config.Bind("Barre", "Distanza dal fondo", 82f,
                "Distanza delle barre dal bordo in basso: sopra la riga dei tasti che il gioco scrive in basso (Attacco, Blocco...).");
            CfgBoss = Config.Bind("Barre", "Barra del boss", true,
                "Barra del boss in alto al centro, più grande, con la percentuale.");
            CfgMirino = Config.Bind("Mirino", "Attivo", true,
                "Mirino a triangolo (Valknut) con il punto; con l'arco un cerchio che si chiude in senso orario quando è pronto. Spento = croce del gioco.");
            CfgBarraRapida = Config.Bind("Barre", "Barra rapida", true,
                "La barra 1-8 in alto a sinistra in ferro e oro, con la durabilità sotto gli attrezzi.");
            CfgPericolo = Config.Bind("Barre", "Avviso pericolo", true,
                "Bordi rossi che pulsano sotto il 25% di vita; la stamina lampeggia quando si svuota.");
            CfgTasti = Config.Bind("Barre", "Tasti che spariscono", true,
                "I tasti di combattimento in basso a destra più piccoli: compaiono per 6 secondi quando cambi arma o con l'inventario aperto.");
            CfgGiorno = Config.Bind("Bussola", "Giorno e meteo", true,
                "Sotto la bussola il giorno del mondo, il momento della giornata e il meteo.");
            CfgMinimappa = Config.Bind("Bussola", "Cornice minimappa", true,
                "Cornice di ferro con le borchie intorno alla minimappa, N in alto e il bioma in un cartiglio sotto.");
            CfgFrecce = Config.Bind("Mirino", "Frecce", true,
                "Con l'arco o la balestra in mano, le frecce rimaste accanto al mirino.");
            CfgInterazione = Config.Bind("Mirino", "Scritte di interazione", true,
                "Le scritte «[E] Apri» accanto al mirino, con il tasto disegnato.");
            CfgNemici = Config.Bind("Nemici e amici", "Barre dei nemici", true,
                "Nome, stelle del livello e barra a lama sopra i nemici (i boss hanno la barra grande in alto).");
            CfgAmici = Config.Bind("Nemici e amici", "Nomi degli amici", true,
                "Nomi degli amici sopra la testa nel loro colore del portale, con distanza e vita.");
            CfgGruppo = Config.Bind("Nemici e amici", "Pannello gruppo", true,
                "A sinistra, verso il centro: gli amici in partita con vita, resistenza, distanza e una freccia verso di loro. La resistenza si vede solo per chi ha EVDAVIO Interfaccia.");
            CfgBiomi = Config.Bind("Momenti", "Ingresso nei biomi", true,
                "Il nome del bioma grande al centro la prima volta che ci entri nella serata.");
            CfgBossFasce = Config.Bind("Momenti", "Boss", true,
                "Una fascia al centro quando un boss si risveglia e quando viene sconfitto.");
            CfgComfort = Config.Bind("Stati", "Comfort", true,
                "Il livello di comfort sul medaglione del riposo.");
            CfgInventario = Config.Bind("Inventario", "Ferro e oro", true,
                "Inventario, casse e slot extra in ferro e oro: equipaggiati in oro, armatura nello scudo, peso a barra. Le icone degli oggetti restano. Spento = serve riavviare il gioco.");
            CfgMappa = Config.Bind("Inventario", "Mappa grande", true,
                "Mappa grande con cornice, titolo, amici nel loro colore, legenda, bioma e distanza col mouse, strumenti a medaglione.");
            CfgDanni = Config.Bind("Danni", "Attivi", true,
                "Numeri di danni e vita ridisegnati: esplodono, volano via, i colpi a raffica si sommano.");
            CfgBagliore = Config.Bind("Danni", "Bagliore rosso", true,
                "Un leggero bagliore rosso ai bordi dello schermo quando prendi un colpo.");
            CfgTremolio = Config.Bind("Danni", "Tremolio", true,
                "I numeri dei colpi forti e di quelli che prendi tu tremano.");
            CfgDimensioneDanni = Config.Bind("Danni", "Dimensione", 1f, "Dimensione dei numeri di danni e vita (da 0.5 a 2).");
            CfgScala = Config.Bind("Generale", "Dimensione", 1f, "Ingrandisce o rimpicciolisce tutto (da 0.5 a 2).");
            CfgRegistro = Config.Bind("Generale", "Registro", true,
                "Scrive in evdavio-interfaccia-registro.txt (cartella dati di Valheim) i messaggi e gli stati visti, per migliorare la mod.");

            // Patches.Apply reads Game.TMessageHud and calls Game.Method, and the prefixes hand
            // messages to Avvisi, so Game.Init and Avvisi.Init must run before it. Game receives
            // the plugin's logger here.
            Game.Init(Logger);
            Avvisi.Init();
            // The Harmony object is not kept. The patches stay installed after Awake returns, all
            // grouped under the plugin id.
            Patches.Apply(new Harmony(Guid), Logger);
            Logger.LogInfo("EVDAVIO Interfaccia e Avvisi " + Version + " pronta");
        }

        /// <summary>
        /// Called by Unity every frame. Each call has its own try, so an exception in Stati.Poll
        /// still lets Gruppo.Tick and Avvisi.Tick run in the same frame. A failure that repeats is
        /// logged only once per label through Warn.
        /// </summary>
        private void Update() {
            try { Stati.Poll(); } catch (Exception e) { Warn("stati", e); }
            try { Gruppo.Tick(); } catch (Exception e) { Warn("gruppo", e); }
            try { Avvisi.Tick(); } catch (Exception e) { Warn("avvisi", e); }
        }

        // Dopo che il gioco ha disegnato tutto: la sua interfaccia si nasconde
        // dove al suo posto disegniamo la nostra.
        private void LateUpdate() {
            // Vanilla.Apply already catches its own sub-steps (interaction, hotbar, heads, keys,
            // minimap, inventory, map) under separate labels. This outer catch takes the rest,
            // such as hiding the bars and collecting bosses, under one label.
            try { Vanilla.Apply(); } catch (Exception e) { Warn("interfaccia originale", e); }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once for each GUI event such as layout and
        /// repaint, so Ui.Draw runs once per event.
        /// </summary>
        private void OnGUI() {
            try { Ui.Draw(); } catch (Exception e) { Warn("disegno", e); }
        }

        /// <summary>
        /// Holds the labels already reported. Warn writes only the first exception for each label
        /// during the whole session, so an error that repeats every frame leaves one log line. Call
        /// sites that share a label, such as "danni", share that single report, and a later,
        /// different error under the same label is not logged.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _warned =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Does nothing before Awake; after that it logs at info level with the plugin's prefix.
        /// </summary>
        internal static void Info(string msg) {
            if (Instance != null) Instance.Logger.LogInfo("EVDAVIO Interfaccia: " + msg);
        }

        /// <summary>
        /// HashSet.Add returns false for a label already present, so the check and the recording
        /// happen in one call. Because &amp;&amp; stops at a null Instance, a warning raised before
        /// Awake leaves its label unrecorded, and a later failure under that label still gets
        /// logged.
        /// </summary>
        internal static void Warn(string what, Exception e) {
            if (Instance != null && _warned.Add(what))
                Instance.Logger.LogWarning("EVDAVIO Interfaccia: problema con " + what + ": " + e);
        }
    }
}
