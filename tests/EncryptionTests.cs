using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EncryptionTests
{
    /// <summary>
    /// Gives an Encryption opened by Inti with the key the other tests expect to be accepted.
    /// </summary>
    public static Encryption Unlocked()
    {
        Encryption enc = new Encryption();
        enc.Inti("YOUR_ACCESS_KEY");
        return enc;
    }

    // Runs the call and closes the message box it shows: gives its result and the box's caption and text, or null.
    public static (T, string) Call<T>(Func<T> call)
    {
        string box = null;
        // A WinForms timer ticks only while a message loop runs, so it fires inside the modal loop
        // of a box the call shows. The first tick that finds an open form records
        // "caption|msgbox_text" and closes that form.
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    box = f.Text + "|" + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    f.Close();
                    break;
                }
            };
            timer.Start();
            // call() runs before box is read, so the tuple holds what a tick set during the call;
            // if no form was shown, box stays null.
            return (call(), box);
        }
    }

    [Fact]
    public void WrongKeyRefusesCalls()
    {
        Encryption enc = new Encryption();
        enc.Inti("another key");
        // A refused call gives an empty string and a box with an empty caption.
        Assert.Equal(("", "| No Authenticate ..."), Call(() => enc.GetHash("secret")));
    }

    [Fact]
    public void GetHashIsMd5AsText()
    {
        // The hash text is compared by character codes; 65533 is U+FFFD, the Unicode replacement
        // character.
        Assert.Equal(new[] { 94, 65533, 34, 65533, 65533, 65533, 65533, 65533, 65533, 118, 65533, 1190, 65533, 105 },
            Call(() => Unlocked().GetHash("secret")).Item1.Select(c => (int)c));
    }

    [Fact]
    public void GetHashNumberIsMd5Bytes()
    {
        // The digest is expected as comma-separated decimal byte values, with no box.
        Assert.Equal(("94,190,34,148,236,208,224,240,142,171,118,144,210,166,238,105", (string)null),
            Call(() => Unlocked().GetHashNumber("secret")));
    }

    [Fact]
    public void AuthenticateComparesHashWithHashNumber()
    {
        Encryption enc = Unlocked();
        // The inputs differ only in case, so a match needs the exact same input.
        Assert.Equal((true, (string)null), Call(() => enc.Authenticate(enc.GetHash("secret"), enc.GetHashNumber("secret"))));
        Assert.Equal((false, (string)null), Call(() => enc.Authenticate(enc.GetHash("secret"), enc.GetHashNumber("Secret"))));
    }

    [Fact]
    public void AuthenticateShowsBadHashNumber()
    {
        (bool ok, string box) = Call(() => Unlocked().Authenticate("hash", ""));
        Assert.False(ok);
        Assert.NotNull(box);
    }
}

public class Server : IDisposable
{
    public readonly string Address;
    readonly Process process;

    public Server()
    {
        // Binding port 0 lets the system pick a free port, which is released again for the stub to
        // listen on.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Address = "127.0.0.1," + port;
        process = Process.Start(new ProcessStartInfo("dotnet", "run --project \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../stubs/SqlServer") + "\" -- " + port + " sa Pw1!") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        string line;
        // Blocks until the stub prints its listening line, which it does after its listener
        // starts, or until its output ends.
        while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening")) { }
    }

    public void Dispose()
    {
        // Closing stdin ends the stub's Console.ReadLine wait, so it exits.
        process.StandardInput.Close();
        process.WaitForExit();
    }
}

public class ServerTests : IClassFixture<Server>
{
    readonly string address;

    public ServerTests(Server server)
    {
        address = server.Address;
    }

    static string Hash(string password) => EncryptionTests.Unlocked().GetHashNumber(password);

    [Fact]
    public void AuthenticateReadsUsersTable()
    {
        Encryption enc = EncryptionTests.Unlocked();
        // Expects u1 to match the hash of secret, and false with no box for a wrong password or an
        // unknown user.
        Assert.Equal((true, (string)null), EncryptionTests.Call(() => enc.Authenticate(address, "sa", "Pw1!", "u1", Hash("secret"))));
        Assert.Equal((false, (string)null), EncryptionTests.Call(() => enc.Authenticate(address, "sa", "Pw1!", "u1", Hash("p@ss2"))));
        Assert.Equal((false, (string)null), EncryptionTests.Call(() => enc.Authenticate(address, "sa", "Pw1!", "u9", Hash("secret"))));
    }

    [Fact]
    public void AuthenticateRunsOwnSelect()
    {
        Encryption enc = EncryptionTests.Unlocked();
        // The select passed in decides the result; for a missing table the stub sends SQLite's
        // error, and the box shows its text.
        Assert.Equal((true, (string)null), EncryptionTests.Call(() => enc.Authenticate(address, "sa", "Pw1!", "u2", Hash("p@ss2"),
            "select PapPassword from Common..___uUsers where userID = 'u2'")));
        (bool ok, string box) = EncryptionTests.Call(() => enc.Authenticate(address, "sa", "Pw1!", "u2", Hash("p@ss2"),
            "select PapPassword from Common..NoUsers"));
        Assert.False(ok);
        Assert.Contains("no such table", box);
    }

    [Fact]
    public void CheckVersionAllowsTwoBuildsBehind()
    {
        Encryption enc = EncryptionTests.Unlocked();
        // Versions 1.2.3 and 1.2.1 pass for Tehran, and 1.2.0 fails with a box; the permitted
        // version comes from the stub's Common.sql.
        Assert.Equal((true, (string)null), EncryptionTests.Call(() => enc.CheckVersion(address, "sa", "Pw1!", "Tehran", "1.2.3")));
        Assert.Equal((true, (string)null), EncryptionTests.Call(() => enc.CheckVersion(address, "sa", "Pw1!", "Tehran", "1.2.1")));
        (bool ok, string box) = EncryptionTests.Call(() => enc.CheckVersion(address, "sa", "Pw1!", "Tehran", "1.2.0"));
        Assert.False(ok);
        Assert.StartsWith("كنترل نسخه برنامه|.نسخه برنامه شما قديمي است", box);
    }

    [Fact]
    public void AuthenticateShowsFailedLogin()
    {
        (bool ok, string box) = EncryptionTests.Call(() => EncryptionTests.Unlocked().Authenticate(address, "sa", "wrong", "u1", Hash("secret")));
        Assert.False(ok);
        Assert.Contains("Login failed for user 'sa'.", box);
    }
}
