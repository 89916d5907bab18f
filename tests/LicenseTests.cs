/*
 * Checks that keys which fail verification leave the engine unlicensed, whether they are passed to
 * Activate or written straight into the key file. Also checks that the machine code has the
 * expected form and repeats. Each test gets its own XDG_DATA_HOME from the constructor.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace WELROFEN.REngineNet.Tests;

public class LicenseTests
{
    public LicenseTests()
        // Saved keys go to a folder of the test's own, not the user's.
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", SessionTests.NewFolder());

    [Fact]
    public void KeysThatDoNotCheckOutLeaveTheEngineUnlicensed()
    {
        var r = new REngineNet();
        var code = r.MachineCode();
        // The key has the payload.signature form and carries this machine's code, but its
        // signature is not a valid one.
        var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes($"Someone|2099-12-31|{code}"))
            + "." + Convert.ToBase64String(new byte[256]);
        foreach (var key in new[] { "nonsense", forged, "x.y" })
        {
            // On a rejected key, Activate's message includes the machine code.
            Assert.Contains(code, r.Activate(key));
            Assert.False(r.IsLicensed());
        }
        // A key put in place without Activate is checked again.
        var saved = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "GalnobexConsulting", "WELROFEN.REngineNet");
        Directory.CreateDirectory(saved);
        File.WriteAllText(Path.Combine(saved, "license.key"), forged);
        Assert.False(r.IsLicensed());
        // An unlicensed engine reports an empty licensee, zero days and a status naming the
        // machine code.
        Assert.Equal("", r.Licensee());
        Assert.Equal(0, r.DaysRemaining());
        Assert.Contains(code, r.Status());
    }

    [Fact]
    public void MachineCodeIsStable()
    {
        var code = new REngineNet().MachineCode();
        // Four groups of four upper-case hex digits are joined by hyphens, and a second instance
        // gives the same code.
        Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$"), code);
        Assert.Equal(code, new REngineNet().MachineCode());
    }
}
