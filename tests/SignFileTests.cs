/*
 * Tests run SignFile.Main end to end against a temporary directory that holds a self-signed
 * certificate in "My" and "Root" folders, a copy of the SignFile assembly as the file to sign, and
 * paths for a state file and a log folder. Each test calls Run, which points environment variables
 * at these paths and at a signing tool before invoking Main. Tests then check the exit code,
 * whether the target changed, the audit copies in the log folder, and whether the state file
 * exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// One class: the tests share the process's environment.
public class SignFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory tree, which
    /// Dispose deletes recursively.
    /// </summary>
    readonly string dir=Directory.CreateTempSubdirectory("signfile").FullName;
    readonly string target, state, logs, thumb;
    readonly byte[] original;

    public SignFileTests()
    {
        using var key=RSA.Create(2048);
        // The validity window runs from one day before now to one day after, so the certificate is
        // current while the test runs.
        using var cert=new CertificateRequest("CN=SignFile test",key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),DateTimeOffset.UtcNow.AddDays(1));
        thumb=cert.Thumbprint;
        Directory.CreateDirectory(Path.Combine(dir,"My"));
        Directory.CreateDirectory(Path.Combine(dir,"Root"));
        // "My" gets the certificate plus its PKCS#8 private key, while "Root" gets only the
        // certificate, which UntrustedSignatureFailsVerify removes.
        File.WriteAllText(Path.Combine(dir,"My","test.pem"),cert.ExportCertificatePem()+"\n"+key.ExportPkcs8PrivateKeyPem()+"\n");
        File.WriteAllText(Path.Combine(dir,"Root","test.pem"),cert.ExportCertificatePem()+"\n");
        target=Path.Combine(dir,"target.dll");
        File.Copy(typeof(SignFile).Assembly.Location,target);
        original=File.ReadAllBytes(target);
        // The "state" subfolder is not created here, so MalformedThumbprintWritesStateInNewFolder
        // relies on Main creating it.
        state=Path.Combine(dir,"state","pending.txt");
        logs=Path.Combine(dir,"logs");
    }

    public void Dispose()=>Directory.Delete(dir,true);

    int Run(string cert=null,string tool=null)
    {
        Environment.SetEnvironmentVariable("SIGNTOOL_STORES",dir);
        Environment.SetEnvironmentVariable("SUITE_SIGN_STATE",state);
        // The default tool path climbs four levels from the test output directory to
        // stubs/signtool.
        Environment.SetEnvironmentVariable("SUITE_SIGNTOOL",tool??Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"../../../../stubs/signtool")));
        Environment.SetEnvironmentVariable("SUITE_SIGN_CERT",cert??thumb);
        Environment.SetEnvironmentVariable("SUITE_SIGN_LOGS",logs);
        return SignFile.Main(new[]{target});
    }

    [Fact]
    public void SignsVerifiesAndKeepsAudit()
    {
        Assert.Equal(0,Run());
        // Single throws unless exactly one matching file exists.
        Assert.Equal(original,File.ReadAllBytes(Directory.GetFiles(logs,"*.before.bin").Single()));
        byte[] signed=File.ReadAllBytes(target);
        Assert.NotEqual(original,signed);
        Assert.Equal(signed,File.ReadAllBytes(Directory.GetFiles(logs,"*.signed.bin").Single()));
        Assert.Single(Directory.GetFiles(logs,"*.log"));
        Assert.False(File.Exists(state));
    }

    [Fact]
    public void StateFileBlocksSigning()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(state));
        File.WriteAllText(state,"earlier failure");
        // A state file left by an earlier failure makes Main return 20, and the target stays
        // byte-for-byte unchanged.
        Assert.Equal(20,Run());
        Assert.Equal(original,File.ReadAllBytes(target));
    }

    [Fact]
    public void MalformedThumbprintWritesStateInNewFolder()
    {
        Assert.Equal(21,Run("1234"));
        Assert.True(File.Exists(state));
    }

    [Fact]
    public void SignToolFailureIsReturnedAndRecorded()
    {
        // Forty 'A' characters have the length of a SHA-1 hex thumbprint but differ from the
        // generated certificate's.
        int code=Run(new string('A',40));
        Assert.NotEqual(0,code);
        Assert.Contains("Exit="+code,File.ReadAllText(state));
    }

    [Fact]
    public void UntrustedSignatureFailsVerify()
    {
        // The certificate and key remain in "My", so only the trust check has nothing to chain to.
        File.Delete(Path.Combine(dir,"Root","test.pem"));
        Assert.NotEqual(0,Run());
        Assert.True(File.Exists(state));
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public void HungSignToolIsKilledAfter30Seconds()
    {
        string hang=Path.Combine(dir,"hang.sh");
        // The script sleeps 60 seconds, twice the 30 seconds in the test name, so exit code 22
        // means Main stopped waiting.
        File.WriteAllText(hang,"#!/bin/sh\nexec sleep 60\n");
        File.SetUnixFileMode(hang,UnixFileMode.UserRead|UnixFileMode.UserExecute);
        var output=new StringWriter();
        var stdout=Console.Out;
        Console.SetOut(output);
        // Restoring Console.Out in finally keeps a failed assertion from leaving output
        // redirected.
        try{Assert.Equal(22,Run(tool:hang));}finally{Console.SetOut(stdout);}
        Assert.Contains("TIMEOUT:",output.ToString());
        Assert.True(File.Exists(state));
    }
}
