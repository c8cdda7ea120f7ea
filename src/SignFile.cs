/*
 * Signs one file with an external tool and then verifies it, using four environment variables and
 * one path argument. A state file acts as a latch: any failure, timeout or exception writes it,
 * and while it exists each later run returns 20 without touching the target. Copies of the target
 * from before and after signing, and the tool output, go to the log directory under
 * timestamp-and-GUID names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

public static class SignFile
{
    public static int Main(string[] args)
    {
        string state=Environment.GetEnvironmentVariable("SUITE_SIGN_STATE");
        string tool=Environment.GetEnvironmentVariable("SUITE_SIGNTOOL");
        string thumb=Environment.GetEnvironmentVariable("SUITE_SIGN_CERT");
        string logs=Environment.GetEnvironmentVariable("SUITE_SIGN_LOGS");
        try{
            // Anything thrown lands in the catch, which returns 21 and writes the latch if its
            // path is set.
            if(args.Length!=1||string.IsNullOrEmpty(state)||string.IsNullOrEmpty(tool)||string.IsNullOrEmpty(thumb)||string.IsNullOrEmpty(logs))throw new Exception("Signing environment is incomplete.");
            if(File.Exists(state)){Console.Error.WriteLine("Signing pending: a previous attempt failed or timed out.");return 20;}
            // A SHA-1 thumbprint is exactly 40 hex characters.
            if(!Regex.IsMatch(thumb,"^[0-9A-Fa-f]{40}$")||!File.Exists(tool))throw new Exception("Signing identity or tool is invalid.");
            string target=Path.GetFullPath(args[0]);
            // Quotes are refused because the target is wrapped in quotes on the tool's command
            // line.
            if(!File.Exists(target)||target.IndexOf('"')>=0)throw new Exception("Signing target is invalid.");
            Directory.CreateDirectory(logs);
            string auditBase=Path.Combine(logs,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N"));
            File.Copy(target,auditBase+".before.bin");
            var log=new StringBuilder();
            log.AppendLine("Target: "+target);
            int code=Run(tool,"sign /s My /sha1 "+thumb+" /fd SHA256 /tr http://time.certum.pl /td SHA256 \""+target+"\"",log);
            // Copied whatever the signing result, so the audit pair shows what the tool left
            // behind.
            File.Copy(target,auditBase+".signed.bin");
            log.AppendLine("Before/after signing audit: "+auditBase);
            // Verification replaces the signing code only after a successful sign.
            if(code==0)code=Run(tool,"verify /pa /all /v \""+target+"\"",log);
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N")+".log"),log.ToString());
            Console.Write(log.ToString());
            // Nothing here deletes the latch once written.
            if(code!=0){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(state)));File.WriteAllText(state,"Signing attempt failed or reached the 30-second timeout. Exit="+code+" UTC="+DateTime.UtcNow.ToString("o")+" Target="+target);return code;}
            return 0;
        }catch(Exception ex){
            Console.Error.WriteLine(ex.Message);if(!string.IsNullOrEmpty(state)){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(state)));File.WriteAllText(state,"Signing pending: "+ex.Message);}return 21;
        }
    }
    /// <summary>
    /// Returns the tool's exit code, or 22 after 30 seconds.
    /// </summary>
    private static int Run(string tool,string arguments,StringBuilder log)
    {
        using(var p=new Process()){
            p.StartInfo=new ProcessStartInfo(tool,arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            // Handlers run on other threads, hence the lock.
            p.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){if(e.Data!=null)lock(log)log.AppendLine(e.Data);};
            p.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){if(e.Data!=null)lock(log)log.AppendLine(e.Data);};
            p.Start();p.BeginOutputReadLine();p.BeginErrorReadLine();
            if(!p.WaitForExit(30000)){try{p.Kill();p.WaitForExit(3000);}catch(InvalidOperationException){}lock(log)log.AppendLine("TIMEOUT: SignTool exceeded 30 seconds; automatic signing is disabled for this suite run.");return 22;}
            // This wait lets the asynchronous readers finish before the log is read.
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
