using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>Page « Multijoueur » du menu principal : salons Steam entre amis, puis la sortie que l'hôte lance pour tous.</summary>
    public static class MultiUI
    {
        static Vector2 scroll;
        /// <summary>Choix de l'hôte : 0 Lotus Lake, 1 Glen Canyon, puis les lieux du monde enregistrés.</summary>
        static int placeIdx;
        static int mode;
        /// <summary>Aucun circuit n'est choisi d'office : l'hôte le désigne, sinon le lancement le lui demande.</summary>
        static string circuitName;
        static int laps = 3;

        /// <summary>
        /// Drawn outside any GUILayout area, like SettingsUI. Net's state is read every event, so a
        /// lobby joined or left by a Steam callback shows at the next repaint.
        /// </summary>
        public static void Draw(Rect area)
        {
            GUILayout.BeginArea(area);
            GUILayout.Label("ENTRE AMIS", Theme.Kicker);
            GUILayout.Label("Multijoueur", Theme.H1);
            Theme.SpectrumBar(GUILayoutUtility.GetRect(60, 3, GUILayout.Width(60), GUILayout.Height(3)), 1f);
            GUILayout.Space(6);
            GUILayout.Label("Crée un salon et invite tes amis Steam, ou rejoins le leur : l'hôte choisit le lieu et la course, tout le monde y part ensemble.", Theme.MutedS);
            GUILayout.Space(10);

            if (!Net.SteamReady)
            {
                GUILayout.BeginVertical(Theme.CardS);
                GUILayout.Label("Steam n'est pas disponible", Theme.H3);
                GUILayout.Label("Lance le jeu depuis Steam, connecté à ton compte, pour jouer en ligne.", Theme.Body);
                GUILayout.EndVertical();
                GUILayout.EndArea();
                return;
            }
            if (!string.IsNullOrEmpty(Net.Error))
            {
                GUILayout.BeginHorizontal(Theme.CardS);
                GUILayout.Label(Net.Error, Theme.Warn);
                if (GUILayout.Button("OK", Theme.BtnSmall, GUILayout.Width(60))) Net.Error = null;
                GUILayout.EndHorizontal();
                GUILayout.Space(8);
            }
            if (Net.Busy) GUILayout.Label("Connexion au salon…", Theme.Body);

            scroll = GUILayout.BeginScrollView(scroll, GUIStyle.none, GUI.skin.verticalScrollbar);
            if (Net.InLobby) DrawLobby(); else DrawOutside();
            GUILayout.Space(20);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // ------------------------------------------------------------ hors salon -----

        static void DrawOutside()
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Créer un salon", Theme.H3);
            bool pub = Theme.Toggle(Settings.NetPublic.Value, "Salon public (sinon : amis Steam seulement)");
            if (pub != Settings.NetPublic.Value) Settings.NetPublic.Value = pub;
            GUILayout.Space(6);
            GUI.enabled = !Net.Busy;
            if (GUILayout.Button("Créer un salon", Theme.Primary, GUILayout.Width(280), GUILayout.Height(52))) Net.CreateLobby();
            GUI.enabled = true;
            EndCard();

            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Rejoindre un salon", Theme.H3);
            GUILayout.FlexibleSpace();
            GUI.enabled = !Net.Searching && !Net.Busy;
            if (GUILayout.Button(Net.Searching ? "Recherche…" : "Chercher des salons", Theme.Btn, GUILayout.Height(40))) Net.Search();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (Net.Found.Count == 0)
                GUILayout.Label(Net.Searching ? "Recherche des salons en cours…"
                    : "Aucun salon affiché. Cherche ceux de tes amis, ou accepte une invitation Steam : elle t'amène directement dans le salon.", Theme.MutedS);
            // Copied first: a Steam callback may refill the list while it is drawn.
            foreach (var f in new List<Net.LobbyInfo>(Net.Found))
            {
                GUILayout.BeginHorizontal(Theme.CardS);
                GUILayout.BeginVertical();
                GUILayout.Label(string.IsNullOrEmpty(f.name) ? "Salon sans nom" : f.name, Theme.H3);
                GUILayout.Label((string.IsNullOrEmpty(f.place) ? "Au menu" : f.place) + "  ·  " + f.members + " / " + f.max + " joueurs"
                    + (f.friend ? "  ·  ami" : "") + (!string.IsNullOrEmpty(f.version) && f.version != Plugin.VERSION ? "  ·  WAKE " + f.version : ""), Theme.MutedS);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                GUI.enabled = !Net.Busy && f.members < f.max;
                if (GUILayout.Button(f.members < f.max ? "Rejoindre" : "Complet", Theme.Primary, GUILayout.Width(130), GUILayout.Height(40))) Net.Join(f.id);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.Space(6);
            }
            EndCard();
        }

        // -------------------------------------------------------------- en salon -----

        static void DrawLobby()
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label(Net.IsHost ? "Ton salon" : "Salon de " + Net.HostName, Theme.H2);
            string place = Net.LobbyPlace;
            GUILayout.Label("Hôte : " + (Net.IsHost ? "toi" : Net.HostName) + "  ·  " + (string.IsNullOrEmpty(place) ? "Au menu" : place), Theme.MutedS);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Inviter des amis", Theme.Btn, GUILayout.Height(40))) Net.InviteFriends();
            if (GUILayout.Button("Quitter le salon", Theme.Danger, GUILayout.Height(40))) Net.Leave();
            GUILayout.EndHorizontal();
            GUILayout.Space(8);

            var members = Net.SortedMembers();
            GUILayout.Label("Joueurs  (" + members.Count + " / " + Net.MaxPlayers + ")", Theme.H3);
            ulong owner = Steamworks.SteamMatchmaking.GetLobbyOwner(Net.Lobby).m_SteamID;
            foreach (ulong id in members)
            {
                bool me = id == Net.Me.m_SteamID;
                NetPlayer p;
                Net.Players.TryGetValue(id, out p);
                // A member whose entry is not there yet (announced this very frame) shows with Steam's name.
                string name = me ? Steamworks.SteamFriends.GetPersonaName()
                    : p != null ? p.name : Steamworks.SteamFriends.GetFriendPersonaName(new Steamworks.CSteamID(id));
                int col = me ? Settings.NetColor.Value : p != null ? p.color : 0;
                GUILayout.BeginHorizontal(GUILayout.Height(34));
                Rect dot = GUILayoutUtility.GetRect(28, 28, GUILayout.Width(28), GUILayout.Height(28));
                Theme.Dot(dot.center, 16, Net.Colors[Mathf.Clamp(col, 0, Net.Colors.Length - 1)]);
                GUILayout.Label(name + (me ? "  (toi)" : ""), me ? Theme.H3 : Theme.Body);
                GUILayout.Label(Net.ColorNames[Mathf.Clamp(col, 0, Net.ColorNames.Length - 1)] + (id == owner ? "  ·  hôte" : ""), Theme.MutedS);
                GUILayout.FlexibleSpace();
                if (!me && p != null)
                {
                    int ping = Net.Ping(p);
                    GUILayout.Label(ping >= 0 ? ping + " ms" : "—", Theme.Small);
                }
                GUILayout.EndHorizontal();
            }
            EndCard();

            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Couleur de ton bateau", Theme.H3);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Net.Colors.Length; i++)
            {
                if (GUILayout.Button("     " + Net.ColorNames[i], i == Settings.NetColor.Value ? Theme.ChipOn : Theme.Chip, GUILayout.Height(36)))
                    Net.SetColor(i);
                Rect r = GUILayoutUtility.GetLastRect();
                Theme.Dot(new Vector2(r.x + 16, r.center.y), 12, Net.Colors[i], false);
            }
            GUILayout.EndHorizontal();
            bool nc = Theme.Toggle(Settings.NetCollisions.Value, "Bateaux des autres joueurs solides (collisions)");
            if (nc != Settings.NetCollisions.Value) Settings.NetCollisions.Value = nc;
            EndCard();

            if (Net.Current != null)
            {
                var s = Net.Current;
                GUILayout.BeginVertical(Theme.CardS);
                GUILayout.Label("En cours", Theme.H3);
                GUILayout.Label(s.PlaceName + (s.mode == 1 && s.circuit != null ? "  ·  course « " + s.circuit.name + " »  ·  " + s.laps + (s.laps > 1 ? " tours" : " tour") : "  ·  balade libre"), Theme.Body);
                EndCard();
            }
            if (Net.IsHost) DrawHost();
            else
            {
                GUILayout.BeginVertical(Theme.CardS);
                GUILayout.Label("En attente de l'hôte", Theme.H3);
                GUILayout.Label(Net.HostName + " choisit le lieu et la course : tu y seras emmené avec tout le salon.", Theme.Body);
                EndCard();
            }
        }

        // ---------------------------------------------------------- côté hôte -----

        static void DrawHost()
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Lancer pour tout le salon", Theme.H3);
            GUILayout.Label("Lieu", Theme.Body);
            var places = new List<WorldPlace>();
            try { places = WorldPlace.AllSaved(); } catch { }
            var names = new List<string> { "Lotus Lake", "Glen Canyon" };
            foreach (var wp in places) names.Add(wp.name);
            // A world place deleted since it was chosen falls back to Lotus Lake.
            if (placeIdx >= names.Count) placeIdx = 0;
            int np = Theme.Chips(placeIdx, names.ToArray(), GUILayout.Height(36));
            if (np != placeIdx) { placeIdx = np; circuitName = null; }
            WorldPlace place = placeIdx >= 2 ? places[placeIdx - 2] : null;
            ActiveScene lake = placeIdx == 1 ? ActiveScene.GlenCanyon : ActiveScene.LotusLake;
            string sceneId = place != null ? place.Id : MainMenu.LakeScene(lake);

            GUILayout.Space(6);
            GUILayout.Label("Mode", Theme.Body);
            mode = Theme.Chips(mode, new[] { "Balade libre", "Course" }, GUILayout.Height(36));
            CircuitData circuit = null;
            if (mode == 1)
            {
                GUILayout.Space(6);
                GUILayout.Label("Circuit", Theme.Body);
                List<string> circuits = MainMenu.SafeList(sceneId);
                if (circuits.Count == 0)
                    GUILayout.Label("Aucun circuit sur ce lieu. Lance une balade libre puis appuie sur " + Plugin.Instance.KeyMap + " pour en dessiner un.", Theme.MutedS);
                foreach (string n in circuits)
                {
                    if (GUILayout.Button(n, n == circuitName ? Theme.ChipOn : Theme.Chip))
                    {
                        circuitName = n;
                        // A circuit brings its own lap count, which the host can still change.
                        var c = CircuitStorage.Load(sceneId, n);
                        if (c != null) laps = c.laps;
                    }
                }
                if (circuitName != null && !circuits.Contains(circuitName)) circuitName = null;
                if (circuitName != null) circuit = CircuitStorage.Load(sceneId, circuitName);
                if (circuit != null && circuit.IsLoop)
                {
                    GUILayout.Space(6);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Tours", Theme.Body, GUILayout.Width(70));
                    // Same bounds as Net.HostLaunch: 1 to 50 laps.
                    if (GUILayout.Button("-", Theme.Btn, GUILayout.Width(40))) laps = Mathf.Max(1, laps - 1);
                    GUILayout.Label(laps.ToString(), Theme.Center, GUILayout.Width(40));
                    if (GUILayout.Button("+", Theme.Btn, GUILayout.Width(40))) laps = Mathf.Min(50, laps + 1);
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label("Le départ est donné quand tout le monde est arrivé, après le compte à rebours.", Theme.Small);
            }
            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            GUI.enabled = !WorldGen.Busy;
            if (GUILayout.Button("LANCER POUR LE SALON", Theme.Primary, GUILayout.Width(340), GUILayout.Height(56)))
            {
                Net.Error = null;
                Net.HostLaunch(lake.ToString(), place, mode, circuit, circuit != null && circuit.IsLoop ? laps : 1);
            }
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Ramener le salon au menu", Theme.Btn, GUILayout.Height(44))) Net.HostBackToMenu();
            GUILayout.EndHorizontal();
            EndCard();
        }

        static void EndCard()
        {
            GUILayout.EndVertical();
            GUILayout.Space(10);
        }
    }
}
