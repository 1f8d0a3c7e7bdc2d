/*
 * Launches xclock under a Custode, waits for its state to read "in gioco", closes it normally,
 * then checks the recorded close reason and exit code zero.
 */
using Xunit;

// Serve un server X in $DISPLAY (Xvfb, come in .ci/run).
public class FinestraTest
{
    [Fact]
    public void InGiocoEChiusuraNormale()
    {
        var c = new Custode(Custode.Richiesta("orologio", "/usr/bin/xclock", "/tmp"));
        c.Attendi(s => (string)s["stato"] == "in gioco");
        Assert.NotNull(c.Stato()["finestraDopoS"]);
        c.Chiudi();
        Assert.Equal(0, c.Fine());
        // State is read again after Fine, when the close reason and exit code are present.
        var f = c.Stato();
        Assert.Equal("chiudi: chiusura normale (WM_CLOSE)", f["chiusoDa"]);
        Assert.Equal(0, f["codiceUscita"]);
    }
}
