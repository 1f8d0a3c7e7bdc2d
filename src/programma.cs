/*
 * Runs one game under a guardian process. It decodes a base64 JSON request and builds a quoted
 * command line. It then starts the program suspended, either under a stored account or as the
 * current user, puts it in a kill-on-close job and only then resumes it. A loop polls the job
 * every half second for process ids and counts, records new processes, switches the state to
 * playing at the first visible window, and calls the shutdown routine when a close-request file
 * appears or the permit expires. All status lives in one shared dictionary that is written to a
 * JSON file on each change and every two seconds, next to a text log. The job and first-process
 * handles sit in static fields that the polling helpers read, so Avvia must succeed before any of
 * them runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Custode di un gioco: avvia il programma con l'account di gioco (o con
// l'utente corrente se la protezione e' spenta), lo tiene in un job a
// chiusura automatica, scrive lo stato in JSON e un log, e chiude il gioco
// su richiesta o quando il permesso scade.

static class Programma
{
    /// <summary>
    /// Shared status dictionary: every key the loop and the shutdown routine set ends up verbatim
    /// in the JSON file.
    /// </summary>
    static Dictionary<string, object> s = new Dictionary<string,object>();
    static readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    static string id, fStato, fChiudi, fLog;
    static string permesso;
    static IntPtr job, processo;

    /// <summary>
    /// Logging never throws: if the log folder under the state directory does not exist, or the
    /// file is locked, the line is silently lost.
    /// </summary>
    static void Nota(string m)
    {
        try { File.AppendAllText(fLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + id + "] " + m + "\r\n"); }
        catch { }
    }

    /// <summary>
    /// The state file is never left half-written, because readers only ever see a complete old file
    /// or a complete new one. A failure writing the .tmp file itself is not caught here and reaches
    /// the caller.
    /// </summary>
    static void ScriviStato()
    {
        s["aggiornato"] = DateTime.Now.ToString("o");
        // Scrivi tutto, poi rimpiazza.
        string tmp = fStato + ".tmp";
        File.WriteAllText(tmp, json.Serialize(s), new UTF8Encoding(false));
        // File.Replace fails if the target is missing, so the first write uses Move instead. It also
        // fails with a sharing error while a reader holds the file open: the write is then tried
        // again for up to a second, and after that left to the next one.
        for (int i = 1; ; i++)
            try
            {
                if (File.Exists(fStato)) File.Replace(tmp, fStato, null);
                else File.Move(tmp, fStato);
                return;
            }
            catch (IOException e) { if (i == 10) { Nota("stato non scritto: " + e.Message); return; } Thread.Sleep(100); }
    }

    static int[] Pids()
    {
        // Reads the job's process id list (information class 3). The header is two 32-bit counts
        // and each id takes 8 bytes, so 4104 bytes hold (4104 - 8) / 8 = 512 ids. On failure the
        // result is empty, which the main loop treats as "the game has ended".
        int n = 4104; IntPtr p = Marshal.AllocHGlobal(n); int r;
        var v = new List<int>();
        if (Win.QueryInformationJobObject(job, 3, p, n, out r))
        {
            // Offset 4 is the number of ids actually in the list, not the number assigned to the
            // job.
            int t = Marshal.ReadInt32(p, 4);
            for (int i = 0; i < t; i++) v.Add((int)Marshal.ReadInt64(p, 8 + 8 * i));
        }
        Marshal.FreeHGlobal(p);
        return v.ToArray();
    }

    static int[] Conteggi()
    {
        // Basic accounting information (class 1). After four 64-bit times and the page-fault
        // count, offset 36 holds the total processes ever assigned and offset 40 the active ones.
        // Both stay -1 if the query fails.
        IntPtr p = Marshal.AllocHGlobal(48); int r;
        int[] v = { -1, -1 };
        if (Win.QueryInformationJobObject(job, 1, p, 48, out r))
        {
            v[0] = Marshal.ReadInt32(p, 36); v[1] = Marshal.ReadInt32(p, 40);
        }
        Marshal.FreeHGlobal(p);
        return v;
    }

    static List<IntPtr> Finestre(int[] pids)
    {
        var v = new List<IntPtr>();
        Win.EnumWindows(delegate(IntPtr h, IntPtr x)
        {
            uint pid; Win.GetWindowThreadProcessId(h, out pid);
            // Keeps only visible windows without an owner (GetWindow with 4 asks for the owner),
            // i.e. top-level main windows of job processes. Dialogs and tool windows owned by
            // another window are skipped.
            if (Array.IndexOf(pids, (int)pid) >= 0 && Win.IsWindowVisible(h) && Win.GetWindow(h, 4) == IntPtr.Zero) v.Add(h);
            return true;
        }, IntPtr.Zero);
        return v;
    }

    static string SidUtente()
    {
        // Opens the token of the first game process with query access (8) and asks for TokenUser
        // (class 1), whose first field points to the SID. The result is the SID string, "errore N"
        // if the token cannot be opened, or "?" if the query fails.
        IntPtr tok; if (!Win.OpenProcessToken(processo, 8, out tok)) return "errore " + Marshal.GetLastWin32Error();
        IntPtr buf = Marshal.AllocHGlobal(256); int n; string r = "?";
        if (Win.GetTokenInformation(tok, 1, buf, 256, out n)) Win.ConvertSidToStringSid(Marshal.ReadIntPtr(buf), out r);
        Marshal.FreeHGlobal(buf); Win.CloseHandle(tok);
        return r;
    }

    // Un argomento della riga di comando: tra virgolette se serve, con le
    // barre rovesciate raddoppiate davanti alle virgolette e in fondo.
    static string Quota(string a)
    {
        // Example: a b\ becomes "a b\\", and x"y becomes "x\"y". An empty argument becomes "" so
        // that it still counts as one argument.
        if (a.Length > 0 && !Regex.IsMatch(a, "[\\s\"]")) return a;
        return "\"" + Regex.Replace(Regex.Replace(a, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";
    }

    static void LeggiCredenziale(string file, out string utente, out byte[] pwd)
    {
        // Expects an XML text with a UserName string element and a Password element holding hex.
        // The hex decodes to a blob that DPAPI can open only for the same Windows user. A trailing
        // odd hex digit is ignored.
        string x = File.ReadAllText(file);
        utente = Regex.Match(x, "<S N=\"UserName\">([^<]*)</S>").Groups[1].Value;
        string h = Regex.Match(x, "<SS N=\"Password\">([0-9a-fA-F]+)</SS>").Groups[1].Value;
        if (utente.Length == 0 || h.Length == 0) throw new Exception("credenziale illeggibile");
        pwd = new byte[h.Length / 2];
        for (int i = 0; i < pwd.Length; i++) pwd[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
        // The decrypted bytes are used as a UTF-16 password without further decoding.
        pwd = ProtectedData.Unprotect(pwd, null, DataProtectionScope.CurrentUser);
    }

    static void Avvia(Dictionary<string, object> r, string cmd)
    {
        var si = new Win.SI(); si.cb = Marshal.SizeOf(typeof(Win.SI));
        Win.PI pi;
        // Finestra nascosta se la richiesta lo chiede.
        if (r.ContainsKey("nascosto") && Boolean.Equals(true, r["nascosto"])) { si.flags = 1; si.show = 0; }  // STARTF_USESHOWWINDOW, SW_HIDE
        string exe = (string)r["exe"], cart = (string)r["cartella"];

        // Protezione spenta: si avvia con l'utente corrente, senza account di gioco.
        if (r.ContainsKey("protezioneOff") && Boolean.Equals(true, r["protezioneOff"]))
        {
            Nota("PROTECTION OFF: avvio con l'utente corrente, non con l'account di gioco");
            // The command line goes in a StringBuilder because the API may write into that buffer.
            // The current user's environment and the new console come from the flags shown below.
            if (!Win.CreateProcessW(exe, new StringBuilder(cmd, 32767), IntPtr.Zero, IntPtr.Zero, false, 0x14, IntPtr.Zero, cart, ref si, out pi))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcess");
        }
        else
        {
            // CreateProcessWithLogonW accetta al massimo 1024 caratteri.
            if (cmd.Length > 1024) throw new Exception("riga di comando troppo lunga: " + cmd.Length + " caratteri (massimo 1024)");

            // The credential is read only on this branch, so turning protection off needs no
            // credential file.
            string u; byte[] pw;  LeggiCredenziale((string)r["credFile"], out u, out pw);
            IntPtr up = Marshal.AllocHGlobal(pw.Length + 2);
            try
            {
                // Appends a 16-bit zero so the unmanaged copy is a null-terminated UTF-16 string,
                // then wipes the managed copy right away.
                Marshal.Copy(pw, 0, up, pw.Length); Marshal.WriteInt16(up, pw.Length, 0);
                Array.Clear(pw, 0, pw.Length);
                // 1 = LOGON_WITH_PROFILE, 0x14 = CREATE_SUSPENDED | CREATE_NEW_CONSOLE.
                if (!Win.CreateProcessWithLogonW(u, Environment.MachineName, up, 1, exe, new StringBuilder(cmd, 1024), 0x14, IntPtr.Zero, cart, ref si, out pi))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessWithLogonW");
            }
            finally { for (int i = 0; i < pw.Length + 2; i++) Marshal.WriteByte(up, i, 0); Marshal.FreeHGlobal(up); }
        }
        // This handle stays open for the rest of the run: SidUtente and the final exit-code read
        // use it.
        processo = pi.hp;
        s["pid"] = pi.pid;

        // Il gioco dentro un job a chiusura automatica: deve morire con il suo
        // custode e con tutto quello che ha generato.
        job = Win.CreateJobObject(IntPtr.Zero, null);
        // Extended limit information (class 9) is 144 bytes in this layout. LimitFlags sits at
        // offset 16, after the two 64-bit time limits, and the rest stays zero so no other limit
        // applies.
        IntPtr ji = Marshal.AllocHGlobal(144);
        for (int i = 0; i < 144; i++) Marshal.WriteByte(ji, i, 0);
        Marshal.WriteInt32(ji, 16, 0x00002000);  // KILL_ON_JOB_CLOSE
        // The process was created suspended, so it joins the job before running any code and
        // before it can start children outside it.
        bool ok = Win.SetInformationJobObject(job, 9, ji, 144) && Win.AssignProcessToJobObject(job, pi.hp);
        // The error code is saved before FreeHGlobal, which could overwrite it.
        int e = Marshal.GetLastWin32Error(); Marshal.FreeHGlobal(ji);
        // On failure the suspended process is killed so no game runs outside the job.
        if (!ok) { Win.TerminateProcess(pi.hp, 1); Win.CloseHandle(pi.ht); throw new Win32Exception(e, "job"); }
        Win.ResumeThread(pi.ht); Win.CloseHandle(pi.ht);
    }

    // Il file del permesso contiene la scadenza in millisecondi Unix: se e'
    // passata, o il file non si legge, il permesso e' scaduto. Senza file
    // del permesso non scade mai.
    static bool PermessoScaduto()
    {
        if (String.IsNullOrEmpty(permesso)) return false;
        try
        {
            // Trim accepts a trailing newline after the number.
            long t = Int64.Parse(File.ReadAllText(permesso).Trim());
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > t;
        }
        catch { return true; }
    }

    static void Chiudi()
    {
        Nota("richiesta di chiusura");
        // Deleting the request first means the main loop does not call Chiudi again for the same
        // request.
        try { File.Delete(fChiudi); } catch { }
        // Prima la chiusura normale; poi, se resistono, tutto l'albero.
        var w = Finestre(Pids());
        if (w.Count > 0)
        {
            // Sends WM_CLOSE (0x10) to each main window and waits up to 5 seconds, polling every
            // 250 ms. With no windows, it goes straight to terminating the whole job.
            foreach (IntPtr h in w) Win.PostMessage(h, 0x10, IntPtr.Zero, IntPtr.Zero);
            DateTime t = DateTime.Now.AddSeconds(5);
            while (DateTime.Now < t && Pids().Length > 0) Thread.Sleep(250);
        }
        // chiusoDa is set here so the main loop, when it finds the job empty, keeps this reason
        // instead of "closed by itself".
        if (Pids().Length == 0) { s["chiusoDa"] = "chiudi: chiusura normale (WM_CLOSE)"; return; }
        bool ok = Win.TerminateJobObject(job, 1);
        s["chiusoDa"] = "chiudi: TerminateJobObject su tutto l'albero (" + (ok ? "ok" : "errore") + ")";
        // TerminateJobObject e' asincrono: aspetto che i processi spariscano.
        DateTime t2 = DateTime.Now.AddSeconds(10);
        while (DateTime.Now < t2 && Pids().Length > 0) Thread.Sleep(200);
    }

    [STAThread]
    static int Main(string[] argv)
    {
        int k = Array.IndexOf(argv, "--richiesta");
        // Exit code 2: the base64 JSON request is missing after --richiesta, or the id is invalid.
        if (k < 0 || k + 1 >= argv.Length) return 2;
        var r = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(argv[k + 1])));
        id = (string)r["id"];
        // The id is limited to 1–40 lowercase letters, digits and hyphens, because it becomes part
        // of file names and of the mutex name.
        if (!Regex.IsMatch(id, "^[a-z0-9-]{1,40}$")) return 2;
        string dir = (string)r["dirStato"];
        fStato = Path.Combine(dir, id + ".json");
        fChiudi = Path.Combine(dir, id + ".chiudi");
        fLog = Path.Combine(dir, "log", id + ".log");
        // Without a "permesso" key (or with a non-string value) the permit never expires.
        permesso = r.ContainsKey("permesso") ? r["permesso"] as string : null;

        Nota("custode compilato avviato (pid " + Process.GetCurrentProcess().Id + ")");
        // Lo stesso gioco non gira due volte.
        bool nuovo; Mutex mx = new Mutex(true, @"Local\PumpStation-custode-" + id, out nuovo);
        if (!nuovo) { Nota("un altro custode di questo gioco e' gia' attivo: esco"); return 3; }

        // These keys start as null so that the very first JSON already has every field.
        foreach (string c in new[] { "pid", "utenteSid", "finestraDopoS", "finitoAlle", "durataS", "chiusoDa", "codiceUscita", "errore" }) s[c] = null;
        s["id"] = id; s["stato"] = "in avvio"; s["custode"] = Process.GetCurrentProcess().Id;
        s["avviatoAlle"] = DateTime.Now.ToString("o");
        s["processiTotali"] = 0; s["processiAttivi"] = 0; s["processiVisti"] = new List<string>();
        s["custodeTipo"] = "compilato";
        ScriviStato();

        DateTime t0 = DateTime.Now;
        try
        {
            // La riga di comando: il percorso del programma tra apici e gli
            // argomenti, ciascuno quotato a parte.
            var argomenti = new List<string>();
            if (r.ContainsKey("argomenti") && r["argomenti"] is System.Collections.ArrayList)
                foreach (object a in (System.Collections.ArrayList)r["argomenti"]) if (a != null) argomenti.Add(a.ToString());
            string profilo = Environment.GetEnvironmentVariable("USERPROFILE") ?? "";
            // Nessun percorso o argomento puo' stare nel profilo dell'utente corrente.
            var percorsi = new List<string> { (string)r["exe"], (string)r["cartella"] };
            percorsi.AddRange(argomenti);
            foreach (string c in percorsi)
                if (profilo.Length > 0 && c.IndexOf(profilo, StringComparison.OrdinalIgnoreCase) >= 0) throw new Exception("percorso nel profilo di beltator non ammesso: " + c);
            // Example: exe C:\G\g.exe with arguments -w and a b gives "C:\G\g.exe" -w "a b".
            var pezzi = new List<string> { "\"" + r["exe"] + "\"" };
            foreach (string a in argomenti) pezzi.Add(Quota(a));
            string cmd = string.Join(" ", pezzi);
            Avvia(r, cmd);
            s["utenteSid"] = SidUtente();
            Nota("avviato pid " + s["pid"] + ", utente " + s["utenteSid"] + ": " + cmd);
            ScriviStato();
        }
        catch (Exception e)
        {
            s["stato"] = "fermo"; s["errore"] = e.Message; s["finitoAlle"] = DateTime.Now.ToString("o");
            Nota("errore: " + e.Message);
            // The failure write is guarded because ScriviStato can throw on the temporary file,
            // and the exit code 1 must still be returned.
            try { ScriviStato(); } catch { }
            return 1;
        }

        var visti = new HashSet<int>();
        // t5 starts at MinValue so the permit is checked on the very first pass.
        DateTime tStato = DateTime.Now, t5 = DateTime.MinValue;
        while (true)
        {
            int[] pids = Pids(); int[] conteggi = Conteggi();
            s["processiTotali"] = conteggi[0]; s["processiAttivi"] = conteggi[1];
            double tg = Math.Round((DateTime.Now - t0).TotalSeconds, 1);
            foreach (int p in pids)
                if (visti.Add(p))
                {
                    string nome = ""; try { nome = Process.GetProcessById(p).ProcessName; } catch { }
                    // Only the first 100 new processes are kept in the JSON list, while every one
                    // is logged. The list uses the invariant culture so the decimal point is the
                    // same on every machine.
                    var lista = (List<string>)s["processiVisti"]; if (lista.Count < 100) lista.Add(p + " " + nome + " +" + tg.ToString(System.Globalization.CultureInfo.InvariantCulture) + "s");
                    Nota("processo nel job: " + p + " " + nome + " (+" + tg + " s)");
                }
            // An empty job ends the loop. A reason set earlier by Chiudi is kept; otherwise the
            // game is recorded as having closed by itself.
            if (pids.Length == 0) { if (s["chiusoDa"] != null) break; s["chiusoDa"] = "il gioco si e' chiuso da solo"; break; }
            // Only the first visible main window counts: after that the state is no longer "in
            // avvio".
            if ((string)s["stato"] == "in avvio" && Finestre(pids).Count > 0)
            { s["stato"] = "in gioco"; s["finestraDopoS"] = tg; Nota("finestra visibile dopo " + tg + " s: in gioco"); ScriviStato(); }
            // After Chiudi the loop goes back to the top, so the next Pids call sees the empty job
            // and ends the loop with Chiudi's reason.
            if (File.Exists(fChiudi)) { Chiudi(); continue; }
            // Il permesso si controlla ogni due secondi: se e' scaduto, il
            // custode chiude il gioco.
            if ((DateTime.Now - t5).TotalSeconds >= 2) { t5 = DateTime.Now; if (PermessoScaduto()) { Nota("permesso scaduto: il launcher non lo rinnova piu'. Chiudo il gioco."); Chiudi(); if (((string)s["chiusoDa"] ?? "").StartsWith("permesso")) continue; s["chiusoDa"] = "permesso scaduto (launcher assente): " + s["chiusoDa"]; continue; } }
            // Lo stato su disco si aggiorna ogni due secondi.
            if ((DateTime.Now - tStato).TotalSeconds >= 2) { ScriviStato(); tStato = DateTime.Now; }
            // Half a second per pass sets how quickly new processes, windows and close requests
            // are noticed.
            Thread.Sleep(500);
        }

        // The exit code is that of the first process only, not of its children. It is -1 if it
        // cannot be read.
        uint ec; s["codiceUscita"] = Win.GetExitCodeProcess(processo, out ec) ? ec : -1L;
        s["processiAttivi"] = Conteggi()[1];
        s["stato"] = "fermo"; s["finitoAlle"] = DateTime.Now.ToString("o");
        s["durataS"] = Math.Round((DateTime.Now - t0).TotalSeconds, 1);
        ScriviStato();
        try { File.Delete(fChiudi); } catch { }
        Nota("fermo dopo " + s["durataS"] + " s: " + s["chiusoDa"] + "; codice " + s["codiceUscita"] + "; processi nel job in tutto " + s["processiTotali"] + ", attivi " + s["processiAttivi"]);
        // Only a normal end releases the mutex here; on the other paths it is released when the
        // process exits.
        mx.ReleaseMutex();
        return 0;
    }
}

static class Win
{
    public delegate bool EnumProc(IntPtr h, IntPtr p);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SI
    {
        /// <summary>
        /// Field order and sizes must match the native STARTUPINFOW layout. Show is the wShowWindow
        /// value used when flags contains 1.
        /// </summary>
        public int cb; public string r, desk, title;
        public int x, y, xs, ys, xc, yc, fill, flags;
        public short show, cbr2;
        public IntPtr r2, i, o, e;
    }
    /// <summary>
    /// Same order as the native PROCESS_INFORMATION: process handle, thread handle, process id,
    /// thread id.
    /// </summary>
    public struct PI { public IntPtr hp, ht; public int pid, tid; }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool CreateProcessWithLogonW(string u, string d, IntPtr p, int logon, string app, StringBuilder cmd, int flags, IntPtr env, string cwd, ref SI si, out PI pi);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, int flags, IntPtr env, string cwd, ref SI si, out PI pi);
    [DllImport("kernel32.dll")] public static extern int ResumeThread(IntPtr h);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] public static extern IntPtr CreateJobObject(IntPtr a, string n);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool SetInformationJobObject(IntPtr j, int c, IntPtr i, int l);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool AssignProcessToJobObject(IntPtr j, IntPtr p);
    [DllImport("kernel32.dll")] public static extern bool QueryInformationJobObject(IntPtr j, int c, IntPtr i, int l, out int r);
    [DllImport("kernel32.dll")] public static extern bool TerminateJobObject(IntPtr j, uint c);
    [DllImport("kernel32.dll")] public static extern bool TerminateProcess(IntPtr h, uint c);
    [DllImport("kernel32.dll")] public static extern bool GetExitCodeProcess(IntPtr h, out uint c);
    [DllImport("advapi32.dll", SetLastError = true)] public static extern bool OpenProcessToken(IntPtr p, uint a, out IntPtr t);
    [DllImport("advapi32.dll")] public static extern bool GetTokenInformation(IntPtr t, int c, IntPtr i, int l, out int r);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)] public static extern bool ConvertSidToStringSid(IntPtr s, out string str);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc f, IntPtr p);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint c);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint p);
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
}
