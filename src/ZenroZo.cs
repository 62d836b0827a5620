/*
 * Tracks which hotbar slot the player holds by reading the slot bindings from an options file as
 * LWJGL key codes, then matching physical key, button and wheel events against them. Low-level
 * mouse and keyboard hooks run on their own message-pumping thread. They pass left clicks to a
 * Moteur, route other input to the Barre and to the toggle binding, and wake the Executeur after
 * anything that may change the state. The toggle binding lives in static volatile fields shared
 * between the hook thread and the settings code. Helpers also report whether a process holds an
 * established TCP connection to a port, and whether the current cursor is hidden or drawn fully
 * transparent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net;
using System.Threading;
using System.Text;
using System.IO;

namespace ZenroZo
{
/// <summary>Barre de raccourcis.</summary>
internal sealed class Barre
{
    /// <summary>Déclenchée quand la case tenue change.</summary>
    public event Action Changee;

    /// <summary>
    /// Always replaced as a whole array and never edited in place, so the hook thread, which reads
    /// it through a local copy, sees either the old bindings or the new ones. Index i holds the
    /// code for slot i+1.
    /// </summary>
    private volatile int[] codes = Defaut();
    /// <summary>
    /// Zero-based slot index, 0..8, written only through Fixer.
    /// </summary>
    private volatile int caseEnMain;

    /// <summary>
    /// Name and write time of the last file parsed, so ChargerOptions can skip rereading a file
    /// that has not changed.
    /// </summary>
    private string fichierLu = "";
    private DateTime dateLue = DateTime.MinValue;

    public int Case { get { return caseEnMain; } }
    public int[] Codes { get { return (int[])codes.Clone(); } }

    /// <summary>Change la case tenue.</summary>
    public void Fixer(int c)
    {
        // Out-of-range indexes are ignored, and an unchanged slot raises no event, so Changee
        // fires only on a real change.
        if (c < 0 || c > 8) return;
        if (caseEnMain == c) return;
        caseEnMain = c;
        Action a = Changee;
        if (a != null) a();
    }

    /// <summary>
    /// By default slot i gets code i+2, which the Lwjgl table gives to the digit keys and Lwjgl.Nom
    /// shows as "1" to "9".
    /// </summary>
    private static int[] Defaut()
    {
        return new int[] { 2, 3, 4, 5, 6, 7, 8, 9, 10 };
    }

    /// <summary>Une touche appuyée prend toujours sa place, nulle part ailleurs.</summary>
    public bool Touche(uint vk, bool etendue)
    {
        // A key with no LWJGL code returns 0 and can never match a binding.
        int code = Lwjgl.DepuisVk(vk, etendue);
        if (code == 0) return false;
        int[] c = codes;
        int idx = -1;
        // There is no break, so if two slots share a code the last one wins; with code 4 on slots
        // 3 and 7, index 6 is chosen.
        for (int i = 0; i < 9; i++) if (c[i] == code) idx = i;
        if (idx < 0) return false;
        Fixer(idx);
        return true;
    }

    /// <summary>Bouton souris : -100 = gauche, -99 = droit, -98 = molette enfoncée.</summary>
    public bool BoutonSouris(int bouton)
    {
        // Buttons 1 to 4 become codes -99 to -96, the same values Lwjgl.Nom names.
        int code = -100 + bouton;
        int[] c = codes;
        int idx = -1;
        for (int i = 0; i < 9; i++) if (c[i] == code) idx = i;
        if (idx < 0) return false;
        Fixer(idx);
        return true;
    }

    /// <summary>Vers le haut : case précédente. Vers le bas : suivante.</summary>
    public void Molette(int delta)
    {
        if (delta == 0) return;
        int c = caseEnMain;
        // The modulo wraps the bar: from index 0 a positive delta gives (0+8)%9 = 8, and from
        // index 8 a negative delta gives (8+1)%9 = 0.
        Fixer(delta > 0 ? (c + 8) % 9 : (c + 1) % 9);
    }

    /// <summary>Relit les touches si le fichier a changé.</summary>
    /// <returns>Vrai si quelque chose a changé.</returns>
    public bool ChargerOptions(string fichier)
    {
        try
        {
            if (string.IsNullOrEmpty(fichier) || !File.Exists(fichier)) return false;
            DateTime d = File.GetLastWriteTimeUtc(fichier);
            // The same path with the same write time means there is nothing to do; a different
            // path always forces a reread.
            if (fichier == fichierLu && d == dateLue) return false;
            // Starting from the defaults means a slot whose line is missing or unreadable falls
            // back to its default code instead of keeping the old one.
            int[] lus = Defaut();
            // Sharing read, write and delete lets another process keep the file open, or replace
            // it, while it is being read.
            using (FileStream fs = new FileStream(fichier, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(fs))
            {
                string l;
                while ((l = r.ReadLine()) != null) LireLigne(l, lus);
            }
            // The cache and the bindings change only after the whole file is parsed; an IO or
            // access error returns false and leaves both as they were.
            fichierLu = fichier;
            dateLue = d;
            codes = lus;
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Parses one "key_key.hotbar.N:CODE" line; "key_key.hotbar.3:4" stores 4 at index 2. A line
    /// with another prefix, no colon, a non-integer slot or code, or a slot outside 1..9 changes
    /// nothing.
    /// </summary>
    internal static void LireLigne(string l, int[] lus)
    {
        const string Prefixe = "key_key.hotbar.";
        if (!l.StartsWith(Prefixe, StringComparison.Ordinal)) return;
        int sep = l.IndexOf(':');
        if (sep < 0) return;
        int numero;
        if (!int.TryParse(l.Substring(Prefixe.Length, sep - Prefixe.Length), out numero)) return;
        int code;
        if (!int.TryParse(l.Substring(sep + 1).Trim(), out code)) return;
        if (numero >= 1 && numero <= 9) lus[numero - 1] = code;
    }

    public string TexteTouches()
    {
        int[] c = codes;
        List<string> noms = new List<string>();
        for (int i = 0; i < 9; i++) noms.Add(Lwjgl.Nom(c[i]));
        return string.Join(" ", noms.ToArray());
    }
}
/// <summary>Codes LWJGL des touches, tels que 1.12 les lit dans options.txt.</summary>
internal static class Lwjgl
{
    /// <summary>
    /// Maps Windows virtual-key codes to LWJGL key codes. It is built once and only read
    /// afterwards.
    /// </summary>
    private static readonly Dictionary<uint, int> table = Construire();

    private static Dictionary<uint, int> Construire()
    {
        Dictionary<uint, int> t = new Dictionary<uint, int>();
        t[0x1B] = 1;
        for (uint i = 1; i <= 9; i++) t[0x30 + i] = 1 + (int)i;   // LWJGL 1.12 : chiffres dans l'ordre.
        t[0x30] = 11;
        t[0xBD] = 12; t[0xBB] = 13; t[0x08] = 14; t[0x09] = 15;
        string rangee1 = "QWERTYUIOP";
        // Letters are keyed by their character, whose value equals the virtual-key code of that
        // letter.
        for (int i = 0; i < rangee1.Length; i++) t[rangee1[i]] = 16 + i;
        t[0xDB] = 26; t[0xDD] = 27; t[0x0D] = 28; t[0xA2] = 29;
        string rangee2 = "ASDFGHJKL";
        for (int i = 0; i < rangee2.Length; i++) t[rangee2[i]] = 30 + i;
        t[0xBA] = 39; t[0xDE] = 40; t[0xC0] = 41; t[0xA0] = 42; t[0xDC] = 43;
        string rangee3 = "ZXCVBNM";
        for (int i = 0; i < rangee3.Length; i++) t[rangee3[i]] = 44 + i;
        t[0xBC] = 51; t[0xBE] = 52; t[0xBF] = 53; t[0xA1] = 54; t[0x6A] = 55; t[0xA4] = 56; t[0x20] = 57; t[0x14] = 58;
        for (uint i = 0; i < 10; i++) t[0x70 + i] = 59 + (int)i;
        t[0x90] = 69; t[0x91] = 70; t[0x67] = 71; t[0x68] = 72; t[0x69] = 73;
        t[0x6D] = 74; t[0x64] = 75; t[0x65] = 76; t[0x66] = 77; t[0x6B] = 78;
        t[0x61] = 79; t[0x62] = 80; t[0x63] = 81; t[0x60] = 82; t[0x6E] = 83;
        t[0x7A] = 87; t[0x7B] = 88;
        t[0x7C] = 100; t[0x7D] = 101; t[0x7E] = 102; t[0x7F] = 103; t[0x80] = 104; t[0x81] = 105; t[0x82] = 113;
        t[0xA3] = 157; t[0x6C] = 179; t[0x6F] = 181; t[0x2C] = 183; t[0xA5] = 184;
        t[0x13] = 197; t[0x24] = 199; t[0x26] = 200; t[0x21] = 201; t[0x25] = 203; t[0x27] = 205;
        t[0x23] = 207; t[0x28] = 208; t[0x22] = 209; t[0x2D] = 210; t[0x2E] = 211;
        t[0x5B] = 219; t[0x5C] = 220; t[0x5D] = 221; t[0x5F] = 223;
        return t;
    }

    public static int DepuisVk(uint vk, bool etendue)
    {
        // Only the extended form of this key gets its own code; for every other key the extended
        // flag is ignored.
        if (vk == 0x0D && etendue) return 156;
        int code;
        return table.TryGetValue(vk, out code) ? code : 0;
    }

    public static string Nom(int code)
    {
        // Digit codes are named directly: 2..10 give "1".."9" and 11 gives "0".
        if (code >= 2 && code <= 10) return (code - 1).ToString();
        if (code == 11) return "0";
        if (code == -100) return "Clic G";
        if (code == -99) return "Clic D";
        if (code == -98) return "Clic M";
        if (code == -97) return "Souris 4";
        if (code == -96) return "Souris 5";
        // Otherwise the loop looks for a virtual key mapped to this code and names it only when
        // that key falls in the letter, function-key or numpad range; 0x70 gives "F1" and 0x82
        // gives "F19".
        foreach (KeyValuePair<uint, int> p in table)
            if (p.Value == code)
            {
                if (p.Key >= 0x41 && p.Key <= 0x5A) return ((char)p.Key).ToString();
                if (p.Key >= 0x70 && p.Key <= 0x82) return "F" + (p.Key - 0x6F);
                if (p.Key >= 0x60 && p.Key <= 0x69) return "Pavé " + (p.Key - 0x60);
            }
        // Any other code, including 0 and codes of keys outside those ranges, shows as "#"
        // followed by the number.
        return "#" + code;
    }
}
/// <summary>La touche qui allume et éteint, réglable, l'autoclic général compris.</summary>
internal static class Bascule
{
    public const int VkDefaut = 0x2D;          // Inser : touche libre, en haut à gauche du pavé central.

    /// <summary>
    /// Lire sets either this field or Souris and zeroes the other; Texte and Nom give the keyboard
    /// key priority.
    /// </summary>
    public static volatile int Vk = VkDefaut;   // Touche clavier, 0 sinon.
    public static volatile int Souris = 0;     // 0, ou 2..4 : molette, "précédent", "suivant".

    /// <summary>
    /// True when neither a key nor a button is bound, which is what Lire sets from "aucune".
    /// </summary>
    public static bool Aucune { get { return Vk == 0 && Souris == 0; } }

    public static string Texte()
    {
        if (Vk != 0) return "vk:" + Vk;
        if (Souris != 0) return "souris:" + Souris;
        return "aucune";
    }

    /// <summary>
    /// Reads the text that Texte writes, such as "vk:45" or "souris:3". Any other text, or a value
    /// out of range, leaves the current binding untouched.
    /// </summary>
    public static void Lire(string t)
    {
        if (t == "aucune") { Vk = 0; Souris = 0; return; }
        int v;
        if (t.StartsWith("vk:", StringComparison.Ordinal) && int.TryParse(t.Substring(3), out v)
            && v > 0 && v < 0x100) { Vk = v; Souris = 0; return; }
        // Buttons 0 and 1 are rejected here, so the left and right clicks can never become the
        // toggle.
        if (t.StartsWith("souris:", StringComparison.Ordinal) && int.TryParse(t.Substring(7), out v)
            && v >= 2 && v <= 4) { Vk = 0; Souris = v; }
    }

    public static string Nom()
    {
        if (Vk != 0) return NomTouche((uint)Vk);
        if (Souris != 0) return NomBouton(Souris);
        return "aucune";
    }

    /// <summary>
    /// Takes the button numbers used by the hook, where 3 and 4 are the side buttons; any other
    /// value is shown one-based.
    /// </summary>
    public static string NomBouton(int b)
    {
        // Convention Windows et Forge 1.12 : gauche / droit / molette / 4, 5.
        switch (b)
        {
            case 4: return "Souris 5";
            case 3: return "Souris 4";
            case 2: return "Clic molette";
            default: return "Souris " + (b + 1);
        }
    }

    [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint type);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int lParam, StringBuilder sb, int n);

    /// <summary>Touches étendues : le bit 24 les distingue pour GetKeyNameText.</summary>
    private static readonly uint[] etendues = { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2D, 0x2E,
        0x6F, 0x90, 0xA3, 0xA5, 0x5B, 0x5C, 0x5D, 0x2C };

    /// <summary>Le nom donné par Windows : azerty, virgule, dollar... Le code d'origine sinon.</summary>
    public static string NomTouche(uint vk)
    {
        try
        {
            // Type 0 asks for the scan code of the virtual key; 0 means there is none, and the
            // fallback text is used instead.
            uint sc = MapVirtualKey(vk, 0);
            if (sc != 0)
            {
                // GetKeyNameText expects the scan code in bits 16 to 23 of its argument.
                int lp = (int)sc << 16;
                if (Array.IndexOf(etendues, vk) >= 0) lp |= 1 << 24;
                StringBuilder sb = new StringBuilder(64);
                if (GetKeyNameText(lp, sb, sb.Capacity) > 0) return sb.ToString();
            }
        }
        catch (Exception) { }
        // Reached when Windows gives no name or when any call throws.
        return "touche " + vk;
    }

    /// <summary>La raison du refus si la touche empiéterait sur le jeu ou sur la barre d'outils, null sinon.</summary>
    public static string Refus(int vk, int souris, Barre barre)
    {
        int[] codes = barre.Codes;
        if (vk != 0)
        {
            // The key is looked up as not extended, so it is compared through its plain LWJGL
            // code; a key with no code is never refused.
            int code = Lwjgl.DepuisVk((uint)vk, false);
            for (int i = 0; i < 9; i++)
                if (code != 0 && codes[i] == code) return "c'est la touche de ta case " + (i + 1);
            return null;
        }
        // When a keyboard key is set it takes precedence and the button is not checked. Otherwise
        // having no button at all, or the left or right button, is refused outright.
        if (souris == 0 || souris == 1) return "les clics gauche et droit servent au jeu";
        // Button b is compared with code -100+b, as in Barre.BoutonSouris; button 3 is refused if
        // a slot is bound to -97.
        for (int i = 0; i < 9; i++) if (codes[i] == -100 + souris) return "c'est le bouton de ta case " + (i + 1);
        return null;
    }
}

/// <summary>Regarde la connexion du jeu, dans les tables TCP de Windows.</summary>
internal static class Connexion
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_CONNECTIONS = 4;
    private const uint ETABLIE = 5;

    /// <summary>Vrai si le processus a une connexion établie vers ce port, à l'une des adresses si la liste n'est pas vide.</summary>
    public static bool Ouverte(uint pid, int port, ICollection<IPAddress> adresses)
    {
        // The IPv6 table is searched only when the IPv4 table has no match.
        return Chercher(AF_INET, pid, port, adresses) || Chercher(AF_INET6, pid, port, adresses);
    }

    private static bool Chercher(int famille, uint pid, int port, ICollection<IPAddress> adresses)
    {
        int t = 0;
        // A first call with no buffer only reports the needed size in t; a size of zero or less
        // means there is nothing to read.
        Natif.GetExtendedTcpTable(IntPtr.Zero, ref t, false, famille, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
        if (t <= 0) return false;
        // The table can grow between calls, so each attempt adds 4096 bytes of slack. An
        // insufficient-buffer result, which also updates t, retries. After three failed attempts
        // the answer is false.
        for (int essai = 0; essai < 3; essai++)
        {
            t += 4096;
            IntPtr b = Marshal.AllocHGlobal(t);
            try
            {
                uint r = Natif.GetExtendedTcpTable(b, ref t, false, famille, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
                // The finally block still frees this buffer before the next attempt.
                if (r == 122) continue; // ERROR_INSUFFICIENT_BUFFER
                if (r != 0) return false;
                int n = Marshal.ReadInt32(b);
                if (famille == AF_INET)
                {
                    // An IPv4 row is 24 bytes: state, local address, local port, remote address,
                    // remote port and owning process id, four bytes each.
                    const int L = 24;
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr p = new IntPtr(b.ToInt64() + 4 + i * L);
                        uint etat = (uint)Marshal.ReadInt32(p, 0);
                        uint rPid = (uint)Marshal.ReadInt32(p, 20);
                        // Rows that belong to another process, are not in the established state,
                        // or point to another remote port are skipped.
                        if (rPid != pid || etat != ETABLIE || PortReseau(Marshal.ReadInt32(p, 16)) != port)
                            continue;
                        if (adresses.Count == 0) return true;
                        // The four bytes are read as they lie in memory, which is the
                        // network-order value that IPAddress(long) expects.
                        IPAddress distante = new IPAddress((uint)Marshal.ReadInt32(p, 12));
                        if (Contient(adresses, distante)) return true;
                    }
                }
                else
                {
                    // An IPv6 row is 56 bytes: the local address and scope, then the local port,
                    // the remote address at 24, its scope, the remote port at 44, the state at 48
                    // and the process id at 52.
                    const int L = 56;
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr p = new IntPtr(b.ToInt64() + 4 + i * L);
                        uint etat = (uint)Marshal.ReadInt32(p, 48);
                        uint rPid = (uint)Marshal.ReadInt32(p, 52);
                        if (rPid != pid || etat != ETABLIE || PortReseau(Marshal.ReadInt32(p, 44)) != port)
                            continue;
                        if (adresses.Count == 0) return true;
                        byte[] a = new byte[16];
                        Marshal.Copy(new IntPtr(p.ToInt64() + 24), a, 0, 16);
                        IPAddress distante = new IPAddress(a);
                        // An IPv4-mapped address is turned back into IPv4 so it can match an IPv4
                        // entry in the list.
                        if (distante.IsIPv4MappedToIPv6) distante = distante.MapToIPv4();
                        if (Contient(adresses, distante)) return true;
                    }
                }
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(b);
            }
        }
        return false;
    }

    private static int PortReseau(int brut)
    {
        // The port is stored in network byte order in the low two bytes, and swapping them gives
        // the host value; raw 0xDD63 becomes 0x63DD, which is 25565.
        return ((brut & 0xFF) << 8) | ((brut >> 8) & 0xFF);
    }

    private static bool Contient(ICollection<IPAddress> adresses, IPAddress a)
    {
        foreach (IPAddress x in adresses) if (x.Equals(a)) return true;
        return false;
    }
}
/// <summary>Hooks bas niveau souris et clavier, dans leur propre fil.</summary>
internal sealed class Crochets
{
    private readonly Moteur moteur;
    private readonly Executeur executeur;
    private readonly Etat etat;
    private readonly Barre barre;
    private readonly Action bascule;
    private Thread fil;
    private uint idFil;
    private IntPtr hSouris;
    private IntPtr hClavier;
    /// <summary>
    /// The delegates must stay referenced from a field for as long as the hooks are installed, or
    /// the garbage collector could free them while Windows still calls them.
    /// </summary>
    private Natif.HookProc procSouris; // Tenu.
    private Natif.HookProc procClavier;
    /// <summary>
    /// Records whether the toggle key is held, so auto-repeat while it stays down does not toggle
    /// again.
    /// </summary>
    private bool basculeBas;

    /// <summary>Pour le réglage : nous recevons la prochaine touche saine dans le premier paramètre,
    /// ou le numéro de bouton souris dans le second. Une seule fois : nous le retirons tout de suite.</summary>
    public volatile Action<int, int> Capture;
    public string Erreur { get; private set; }

    public Crochets(Moteur moteur, Executeur executeur, Etat etat, Barre barre, Action bascule)
    {
        this.moteur = moteur;
        this.executeur = executeur;
        this.etat = etat;
        this.barre = barre;
        this.bascule = bascule;
    }

    public bool Demarrer()
    {
        // Demarrer blocks on this event until the hook thread has tried to install both hooks, so
        // Erreur is final when it is read.
        ManualResetEvent pret = new ManualResetEvent(false);
        fil = new Thread(delegate()
        {
            idFil = Natif.GetCurrentThreadId();
            procSouris = Souris;
            procClavier = Clavier;
            IntPtr mod = Natif.GetModuleHandle(null);
            // Low-level hooks are called on the thread that installed them, and only while that
            // thread pumps messages, so installation and the loop below must share this thread.
            hSouris = Natif.SetWindowsHookEx(Natif.WH_MOUSE_LL, procSouris, mod, 0);
            if (hSouris == IntPtr.Zero) Erreur = "crochet souris refusé (erreur " + Marshal.GetLastWin32Error() + ")";
            hClavier = Natif.SetWindowsHookEx(Natif.WH_KEYBOARD_LL, procClavier, mod, 0);
            if (hClavier == IntPtr.Zero && Erreur == null) Erreur = "crochet clavier refusé (erreur " + Marshal.GetLastWin32Error() + ")";
            // The event is signalled even when a hook failed; the thread then keeps pumping with
            // whichever hook succeeded.
            pret.Set();
            Natif.MSG m;
            // GetMessage returns 0 on WM_QUIT and -1 on error, and either one ends the loop.
            while (Natif.GetMessage(out m, IntPtr.Zero, 0, 0) > 0)
            {
                Natif.TranslateMessage(ref m);
                Natif.DispatchMessage(ref m);
            }
            if (hSouris != IntPtr.Zero) Natif.UnhookWindowsHookEx(hSouris);
            if (hClavier != IntPtr.Zero) Natif.UnhookWindowsHookEx(hClavier);
        });
        // As a background thread it does not keep the process alive, and the high priority keeps
        // the hook callbacks prompt.
        fil.IsBackground = true;
        fil.Priority = ThreadPriority.Highest;
        fil.Name = "crochets";
        fil.Start();
        pret.WaitOne();
        // Returns false if either hook failed, even though the thread is still running.
        return Erreur == null;
    }

    /// <summary>Poste WM_QUIT, pour que GetMessage rende la main et que le fil se termine.</summary>
    public void Arreter()
    {
        if (fil == null) return;
        Natif.PostThreadMessage(idFil, Natif.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        // If the thread has not ended within 500 ms, Arreter returns anyway.
        fil.Join(500);
    }

    private const int XBUTTON1 = 1;
    private IntPtr Souris(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            try
            {
                Natif.MSLLHOOKSTRUCT s = (Natif.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Natif.MSLLHOOKSTRUCT));
                // Injected events are ignored, so clicks and keys synthesized by software never
                // reach the logic below.
                if ((s.flags & Natif.LLMHF_INJECTED) == 0)
                {
                    int message = wParam.ToInt32();
                    // Only the middle and side buttons get a number here. The high word of
                    // mouseData says which side button was pressed: XBUTTON1 gives 3 and the other
                    // gives 4. Left, right and the wheel give 0.
                    int bouton = message == Natif.WM_XBUTTONDOWN ? (((s.mouseData >> 16) & 0xFFFF) == XBUTTON1 ? 3 : 4)
                        : message == Natif.WM_MBUTTONDOWN ? 2 : 0;

                    Action<int, int> cap = Capture;
                    // A settings capture takes only these buttons. It is cleared before the call,
                    // so it fires once, and it swallows the click by returning non-zero.
                    if (cap != null && bouton != 0) { Capture = null; cap(0, bouton); return new IntPtr(1); }

                    // A button press does not auto-repeat, so each press of the bound button
                    // toggles once.
                    if (bouton != 0 && bouton == Bascule.Souris && etat.LunarDevant) { bascule(); executeur.Reveiller(); }

                    // Left button down and up always go to the Moteur. When the Moteur says it
                    // took the event, the event is swallowed instead of passed on.
                    if (message == Natif.WM_LBUTTONDOWN)
                    {
                        bool pris = moteur.AppuiPhysique(etat.Pret);
                        executeur.Reveiller();
                        if (pris) return new IntPtr(1);
                    }
                    else if (message == Natif.WM_LBUTTONUP)
                    {
                        bool pris = moteur.RelachePhysique();
                        executeur.Reveiller();
                        if (pris) return new IntPtr(1);
                    }
                    else if (etat.EnJeu)
                    {
                        // The wheel delta is the signed high word of mouseData; 120 selects the
                        // previous slot and -120 the next one.
                        if (message == Natif.WM_MOUSEWHEEL)
                            barre.Molette((short)((s.mouseData >> 16) & 0xFFFF));
                        else if (message == Natif.WM_RBUTTONDOWN)
                            barre.BoutonSouris(1);
                        else if (message == Natif.WM_MBUTTONDOWN)
                            barre.BoutonSouris(2);
                        else if (message == Natif.WM_XBUTTONDOWN)
                            barre.BoutonSouris(((s.mouseData >> 16) & 0xFFFF) == XBUTTON1 ? 3 : 4);
                        // Slot changes are tracked only in game, and the Executeur is woken after
                        // any of these events even when no binding matched.
                        if (message == Natif.WM_MOUSEWHEEL || message == Natif.WM_RBUTTONDOWN || message == Natif.WM_MBUTTONDOWN || message == Natif.WM_XBUTTONDOWN) executeur.Reveiller();
                    }
                }
            }
            catch (Exception) { }
        }
        // Everything not swallowed is passed on, including events whose handling threw, since the
        // catch only keeps errors out of the native callback.
        return Natif.CallNextHookEx(hSouris, nCode, wParam, lParam);
    }

    private IntPtr Clavier(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            try
            {
                int message = wParam.ToInt32();
                Natif.KBDLLHOOKSTRUCT k = (Natif.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Natif.KBDLLHOOKSTRUCT));
                if ((k.flags & Natif.LLKHF_INJECTED) == 0)
                {
                    Action<int, int> cap = Capture;
                    // A capture takes the raw virtual-key code of the next key pressed, Alt-based
                    // system keys included, and swallows that key.
                    if (cap != null && (message == Natif.WM_KEYDOWN || message == Natif.WM_SYSKEYDOWN)) { Capture = null; cap((int)k.vkCode, 0); return new IntPtr(1); }

                    if (message == Natif.WM_KEYDOWN || message == Natif.WM_SYSKEYDOWN)
                    {
                        if (Bascule.Vk != 0 && (int)k.vkCode == Bascule.Vk)
                        {
                            // Un seul changement : maintenir la touche ne donne rien.
                            if (!basculeBas && etat.LunarDevant) bascule();
                            // Set even when the toggle was not applied, so a key held down before
                            // the game came to the front does not toggle on repeat.
                            basculeBas = true;
                            executeur.Reveiller();
                        }
                        // The hotbar key is still passed on to the game; only the tracked slot is
                        // updated here.
                        if (etat.EnJeu && barre.Touche(k.vkCode, (k.flags & Natif.LLKHF_EXTENDED) != 0))
                        {
                            executeur.Reveiller();
                        }
                    }
                    else if (message == Natif.WM_KEYUP || message == Natif.WM_SYSKEYUP)
                    {
                        // Releasing the key re-arms the toggle.
                        if (Bascule.Vk != 0 && (int)k.vkCode == Bascule.Vk) basculeBas = false;
                    }
                }
            }
            catch (Exception) { }
        }
        return Natif.CallNextHookEx(hClavier, nCode, wParam, lParam);
    }
}

/// <summary>Dit si le curseur est caché ou transparent, comme en jeu.</summary>
internal static class Curseur
{
    /// <summary>
    /// Caches the transparency result for each cursor handle; all callers share it under its own
    /// lock.
    /// </summary>
    private static readonly Dictionary<IntPtr, bool> connus = new Dictionary<IntPtr, bool>();

    /// <param name="handle">Le curseur courant, zéro s'il n'a pas pu être lu.</param>
    public static bool Invisible(out IntPtr handle)
    {
        Natif.CURSORINFO ci = new Natif.CURSORINFO();
        // GetCursorInfo needs cbSize to be set before the call.
        ci.cbSize = Marshal.SizeOf(typeof(Natif.CURSORINFO));
        handle = IntPtr.Zero;
        if (!Natif.GetCursorInfo(ref ci)) return false;
        handle = ci.hCursor;
        // A hidden cursor or a null shape counts as invisible without its pixels being examined.
        if ((ci.flags & Natif.CURSOR_SHOWING) == 0 || ci.hCursor == IntPtr.Zero) return true;
        return Transparent(ci.hCursor);
    }

    public static bool Transparent(IntPtr h)
    {
        lock (connus)
        {
            bool tr;
            // A cached handle is assumed to keep the same image.
            if (connus.TryGetValue(h, out tr)) return tr;
            tr = Calculer(h);
            // Clearing the whole cache once it passes 64 entries bounds its size, at the cost of
            // recomputing results.
            if (connus.Count > 64) connus.Clear();
            connus[h] = tr;
            return tr;
        }
    }

    private static bool Calculer(IntPtr h)
    {
        Natif.ICONINFO ii;
        if (!Natif.GetIconInfo(h, out ii)) return false;
        try
        {
            Natif.BITMAP b;
            // GetIconInfo hands back bitmaps that the finally block deletes on every exit path.
            if (Natif.GetObject(ii.hbmMask, Marshal.SizeOf(typeof(Natif.BITMAP)), out b) == 0) return false;
            int l = b.bmWidth;
            bool sansCouleur = ii.hbmColor == IntPtr.Zero;
            int hauteurMasque = b.bmHeight;
            // A 32 by 64 monochrome mask gives haut 32: rows 0..31 are the AND mask and rows
            // 32..63 are the XOR mask.
            int haut = sansCouleur ? hauteurMasque / 2 : hauteurMasque;       // Monochrome : le ET et l'exclusif se suivent dans un même masque.
            // Empty or unusually large bitmaps are judged not transparent and are not read.
            if (l <= 0 || haut <= 0 || l > 512 || hauteurMasque > 1024) return false;
            uint[] m = Pixels(ii.hbmMask, l, hauteurMasque);
            if (m == null) return false;
            // A monochrome cursor leaves the screen unchanged only where the AND bit is set and
            // the XOR bit is clear.
            if (sansCouleur)                                          // Transparent : ET à 1 et exclusif à 0 partout.
            {
                for (int y = 0; y < haut; y++)
                    for (int x = 0; x < l; x++)
                    {
                        bool masque = (m[y * l + x] & 0xFFFFFF) != 0;
                        bool exclusif = (m[(y + haut) * l + x] & 0xFFFFFF) != 0;
                        if (!masque || exclusif) return false;
                    }
                return true;
            }
            // The mask and colour bitmaps have the same height here, so pixel i is the same point
            // in both arrays.
            uint[] c = Pixels(ii.hbmColor, l, haut);
            if (c == null) return false;
            bool alpha = false;
            // If any pixel has non-zero alpha, the cursor counts as visible. Without alpha it is
            // transparent only when every mask pixel is set and every colour pixel is black.
            for (int i = 0; i < c.Length; i++) if ((c[i] >> 24) != 0) { alpha = true; break; }
            for (int i = 0; i < c.Length; i++)
            {
                if (alpha) { if ((c[i] >> 24) != 0) return false; continue; }
                bool masque = (m[i] & 0xFFFFFF) != 0;
                if (!masque || (c[i] & 0xFFFFFF) != 0) return false;
            }
            return true;
        }
        finally
        {
            if (ii.hbmMask != IntPtr.Zero) Natif.DeleteObject(ii.hbmMask);
            if (ii.hbmColor != IntPtr.Zero) Natif.DeleteObject(ii.hbmColor);
        }
    }

    private static uint[] Pixels(IntPtr bitmap, int l, int h)
    {
        Natif.BITMAPINFO info = new Natif.BITMAPINFO();
        info.bmiColors = new uint[256];
        info.bmiHeader.biSize = Marshal.SizeOf(typeof(Natif.BITMAPINFOHEADER));
        info.bmiHeader.biWidth = l;
        // A negative height asks for rows top first, so index y*l+x is row y counted from the top.
        info.bmiHeader.biHeight = -h;                  // De haut en bas.
        info.bmiHeader.biPlanes = 1;
        info.bmiHeader.biBitCount = 32;
        byte[] oct = new byte[l * h * 4];
        IntPtr dc = Natif.GetDC(IntPtr.Zero);
        // Zero lines copied means failure and gives null; the screen DC is released either way.
        try { if (Natif.GetDIBits(dc, bitmap, 0, (uint)h, oct, ref info, 0) == 0) return null; }
        finally { Natif.ReleaseDC(IntPtr.Zero, dc); }
        uint[] p = new uint[l * h];
        // Each four-byte BGRA pixel becomes one uint with the colour in the low 24 bits and alpha
        // in the top byte, which is the layout the masks and shifts in Calculer rely on.
        System.Buffer.BlockCopy(oct, 0, p, 0, oct.Length);
        return p;
    }
}

}
