/*
 * Tests two helpers of the Setup: per-file choices that round-trip through an encoded string, and
 * text lookup by language and key.
 */
extern alias setup;
using System.Collections.Generic;
using Xunit;
using Program = setup::FenreRo.Program;
using Texts = setup::FenreRo.Texts;

// Rules of the Setup's argument and text handling.
public class SetupRules
{
    [Fact]
    public void ChoicesRoundTripAndRejectMalformedInput()
    {
        var choices = new Dictionary<string, string> { { "mods/x.wotmod", "keep" } };
        // Decoded keys compare regardless of case, so the lower-case key is found in upper case.
        Assert.Equal("keep", Program.DecodeChoices(Program.EncodeChoices(choices))["MODS/X.WOTMOD"]);
        Assert.Null(Program.DecodeChoices("not base64!"));
        // A value that is not a string makes the whole input rejected.
        Assert.Null(Program.DecodeChoices(System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"a\":1}"))));
        // Keys that differ only in case are refused as duplicates.
        Assert.Null(Program.DecodeChoices(System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"a\":\"x\",\"A\":\"y\"}"))));
    }

    [Fact]
    public void UnknownTextKeyFallsBackToTheErrorText()
    {
        // An unknown key yields the "error" text, formatted with the same argument.
        Assert.Equal(Texts.Get("en", "error", "x"), Texts.Get("en", "no-such-key", "x"));
        Assert.NotEqual(Texts.Get("uk", "installed"), Texts.Get("en", "installed"));
    }
}
