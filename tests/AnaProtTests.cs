/*
 * Tests of the AnaProt client. They cover round trips of EFAlgorythm buffer encryption and the
 * ProtAuth code and answer exchange. They check that TestAuth refuses a wrong product, value,
 * checksum or format. They also cover what the ProtLink calls report and that the example program
 * stops before its licensed code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using AnaProt_Client;
using Xunit;

public class AnaProtTests
{
    const ushort Product = 4711;

    [Fact]
    public void DecryptBufferGivesBackWhatEncryptBufferTook()
    {
        foreach (byte[] buffer in new[] { new byte[0], new byte[] { 0 }, new byte[] { 255, 1, 128, 77 }, Enumerable.Range(0, 256).Select(i => (byte)i).ToArray() })
        {
            byte[] encrypted = EFAlgorythm.EncryptBuffer(buffer);

            // Each plain byte becomes four bytes, so 4 bytes encrypt to 16 and the 256-byte table
            // to 1024, while an empty buffer stays empty.
            Assert.Equal(buffer.Length * 4, encrypted.Length);
            Assert.Equal(buffer, EFAlgorythm.DecryptBuffer(encrypted));
        }
    }

    [Fact]
    public void TestAuthAnswersAFreshCodeWithOneCarryingTheNewValue()
    {
        string code = ProtAuth.GetNewAuth(Product, 111, 222);

        string answer = ProtAuth.TestAuth(code, Product, 111, 0, 333, 0);

        // 256 characters matches a 32-byte block encrypted to 128 bytes and written with two hex
        // digits per byte, as badChecksum is built below.
        Assert.Equal(256, answer.Length);
        // Feeding the answer back with 333, the value given to TestAuth above, and 222, the second
        // value of the original code, gives a non-empty result.
        Assert.NotEqual("", ProtAuth.TestAuth(answer, Product, 333, 222, 0, 0));
    }

    [Fact]
    public void TestAuthRefusesForeignOrDamagedCodes()
    {
        string code = ProtAuth.GetNewAuth(Product, 111, 222);
        // The forged block carries the product number in its first four bytes and an MD5 of
        // sixteen zero bytes at offset 16. It is then encrypted and written as upper-case hex, so
        // only its content differs from a real code.
        byte[] info = new byte[32];
        BitConverter.GetBytes((uint)Product).CopyTo(info, 0);
        MD5.Create().ComputeHash(new byte[16]).CopyTo(info, 16);
        string badChecksum = string.Concat(EFAlgorythm.EncryptBuffer(info).Select(b => b.ToString("X2")));

        Assert.Equal("", ProtAuth.TestAuth(code, Product + 1, 111, 0, 333, 0));
        Assert.Equal("", ProtAuth.TestAuth(code, Product, 112, 0, 333, 0));
        Assert.Equal("", ProtAuth.TestAuth(badChecksum, Product, 0, 0, 333, 0));
        // Dropping the first two hex digits or lower-casing the text both give an empty string as
        // well.
        Assert.Equal("", ProtAuth.TestAuth(code.Substring(2), Product, 111, 0, 333, 0));
        Assert.Equal("", ProtAuth.TestAuth(code.ToLowerInvariant(), Product, 111, 0, 333, 0));
    }

    [Fact]
    public void StandInProtectionLibraryRefusesEverything()
    {
        Assert.False(ProtLink.CanRun(Product));
        Assert.False(ProtLink.Remove(Product));
        Assert.True(ProtLink.IsDemo());
        string id = ProtLink.GetMachineID();
        Assert.NotEqual("", id);
        // The machine id must be non-empty and the same on a second call.
        Assert.Equal(id, ProtLink.GetMachineID());
        Assert.Equal("", ProtLink.GetProductKey());
    }

    [Fact]
    public void InitEndsTheProcessWhenTheLicenceIsRefused()
    {
        // Runs the example under mono from the test output folder. Init ending the process still
        // gives exit code 0, and the output holds the lines printed before Init but not the one
        // after it.
        var start = new ProcessStartInfo("mono", "AnaProtExample.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };

        using (Process example = Process.Start(start))
        {
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Equal(0, example.ExitCode);
            Assert.Contains("Demo: True", output);
            Assert.DoesNotContain("Licence accepted", output);
        }
    }
}
