/*
 * Starts Programma.exe under mono with a request passed on its command line, then reads back the
 * files the program writes under a private directory. A test builds a request with Richiesta,
 * constructs a Custode, then uses Fine, Attendi, Stato, Log or Chiudi. All of these except Fine
 * build their file names from the request id, and Chiudi signals the program only through a file
 * on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Avvia Programma.exe come fa il launcher e legge quello che lascia in dirStato.
class Custode
{
    /// <summary>
    /// The program is looked for by swapping /tests/bin/ for /src/bin/ in the test assembly's
    /// directory.
    /// </summary>
    static readonly string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/src/bin/"), "Programma.exe");
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Each instance gets its own state directory, so tests never share files.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "custode-" + Guid.NewGuid().ToString("N"));
    public readonly Process P;
    readonly string id;

    // richiesta null: nessun --richiesta sulla riga di comando.
    public Custode(Dictionary<string, object> richiesta, string profilo = null)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "log"));
        string a = exe;
        if (richiesta != null)
        {
            // id stays null when there is no request, so the file-reading helpers are only
            // meaningful when a request was given.
            id = (string)richiesta["id"]; richiesta["dirStato"] = Dir;
            // The request becomes JSON, then UTF-8, then Base64, giving one argument with no
            // quoting problems.
            a += " --richiesta " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(richiesta)));
        }
        var si = new ProcessStartInfo("mono", a) { UseShellExecute = false };
        // This lets a test choose the profile directory whose paths the program must reject.
        if (profilo != null) si.EnvironmentVariables["USERPROFILE"] = profilo;
        P = Process.Start(si);
    }

    public static Dictionary<string, object> Richiesta(string id, string exe, string cartella, params string[] argomenti)
    {
        // protezioneOff is true by default, so plain requests skip credentials.
        return new Dictionary<string, object> { { "id", id }, { "exe", exe }, { "cartella", cartella }, { "argomenti", argomenti }, { "protezioneOff", true } };
    }

    // Uno zombie non conta: e' gia' morto.
    public static bool Vivo(int pid)
    {
        // In /proc/<pid>/stat the state letter follows the parenthesised command name; a missing
        // file means the process is gone, and that IOException yields false.
        try { return !File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z "); }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Fails the test if the program has not exited within 60 s.
    /// </summary>
    public int Fine() { Assert.True(P.WaitForExit(60000)); return P.ExitCode; }
    public Dictionary<string, object> Stato() { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Dir, id + ".json"))); }
    /// <summary>
    /// An empty .chiudi file is the close signal.
    /// </summary>
    public void Chiudi() { File.WriteAllText(Path.Combine(Dir, id + ".chiudi"), ""); }
    public string Log() { return File.ReadAllText(Path.Combine(Dir, "log", id + ".log")); }

    // Aspetta (al massimo 30 s) che lo stato su disco soddisfi la condizione.
    public void Attendi(Func<Dictionary<string, object>, bool> c)
    {
        // Polls every 200 ms until the state file exists and satisfies the condition; the assert
        // fails once the deadline passes.
        for (DateTime t = DateTime.Now.AddSeconds(30); !File.Exists(Path.Combine(Dir, id + ".json")) || !c(Stato()); Thread.Sleep(200))
            Assert.True(DateTime.Now < t, "stato atteso mai raggiunto");
    }
}
