/*
 * Runs a Windows Forms dialog that upgrades the locally installed monitoring agent from its
 * enrolled parent server. Clicking the upgrade button checks for administrator rights and starts a
 * background worker. The worker reads the parent URL and token from agent.json and the current
 * version from agent.ps1, then downloads an upgrade script, its signature and a public key into a
 * fresh temp folder. It pins the key, verifies the script, and runs it in PowerShell. Script
 * output reaches the text box through progress reports, and the completion handler re-enables the
 * button and shows the result or error.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Principal;
using System.IO;
using System.Net;
internal sealed class AgentUpgradeWindow : Form {
 /// <summary>
 /// The pinned fingerprint is uppercase hex without dashes, matching the cleaned BitConverter
 /// output. The single worker serves every run, and the upgrade button stays disabled until the
 /// worker completes, so only one run can be active.
 /// </summary>
 const string ExpectedReleaseKeySha256="7E59DC18ADA784785E31A03484FD2D347F24EFB4247ECDA9FFF1D870490A5507"; readonly TextBox output=new TextBox(); readonly Button upgrade=new Button(); readonly System.ComponentModel.BackgroundWorker worker=new System.ComponentModel.BackgroundWorker();
 /// <summary>
 /// The client size equals the minimum size and the border is a fixed dialog, so the hard-coded
 /// control positions never need to adapt.
 /// </summary>
 internal AgentUpgradeWindow(){Text="VeltaRio";StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(570,330);MinimumSize=new Size(570,330);BackColor=Color.FromArgb(11,14,20);ForeColor=Color.FromArgb(229,234,241);Font=new Font("Segoe UI",9);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
Controls.Add(new Label{Text="Upgrade Windows agent",Left=24,Top=22,Width=520,Height=32,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.FromArgb(229,234,241)});
Controls.Add(new Label{Text="The enrolled Parent and node identity are read from this server.",Left=25,Top=60,Width=520,Height=22,ForeColor=Color.FromArgb(133,145,163)});
output.Multiline=true;output.ReadOnly=true;output.ScrollBars=ScrollBars.Vertical;output.Left=24;output.Top=94;output.Width=520;output.Height=170;output.BackColor=Color.FromArgb(11,16,24);output.ForeColor=Color.FromArgb(185,201,218);output.BorderStyle=BorderStyle.FixedSingle;output.Text="Ready to verify and install the latest signed agent.";Controls.Add(output);
upgrade.Text="Upgrade agent";upgrade.Left=24;upgrade.Top=278;upgrade.Width=140;upgrade.Height=34;upgrade.FlatStyle=FlatStyle.Flat;upgrade.BackColor=Color.FromArgb(71,139,240);upgrade.ForeColor=Color.White;upgrade.FlatAppearance.BorderColor=Color.FromArgb(87,153,250);upgrade.Click+=BeginUpgrade;Controls.Add(upgrade);
var close=new Button{Text="Close",Left=404,Top=278,Width=140,Height=34,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(21,28,39),ForeColor=Color.FromArgb(205,216,230)};close.Click+=delegate{Close();};Controls.Add(close);
 // BackgroundWorker raises ProgressChanged on the UI thread that started it, so each reported
 // string is appended as its own line there. The worker thread never touches controls directly.
 worker.WorkerReportsProgress=true;worker.DoWork+=UpgradeWorker;worker.ProgressChanged+=delegate(object sender,System.ComponentModel.ProgressChangedEventArgs e){output.AppendText(Convert.ToString(e.UserState)+Environment.NewLine);};worker.RunWorkerCompleted+=UpgradeFinished;}
 /// <summary>
 /// A non-administrator click returns before the output is cleared, so earlier results stay
 /// visible. The button is disabled because calling RunWorkerAsync again while busy throws.
 /// </summary>
 void BeginUpgrade(object sender,EventArgs e){using(WindowsIdentity identity=WindowsIdentity.GetCurrent()){var principal=new WindowsPrincipal(identity);if(!principal.IsInRole(WindowsBuiltInRole.Administrator)){MessageBox.Show("Administrator rights are required. Close this app and choose Run as administrator.",Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}}output.Clear();upgrade.Enabled=false;worker.RunWorkerAsync();}
 /// <summary>
 /// The strict decoder throws on invalid UTF-8. A leading byte order mark is trimmed and the text
 /// is re-encoded without one before parsing. Keys missing from the JSON leave their properties
 /// null, which the worker rejects.
 /// </summary>
 static AgentConfig ReadConfig(){string p=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"EvlelixMonitor","agent.json");if(!File.Exists(p))throw new InvalidOperationException("Evlelix Monitor agent is not installed on this server.");string t=File.ReadAllText(p,new System.Text.UTF8Encoding(false,true)).TrimStart('\uFEFF');using(var s=new MemoryStream(new System.Text.UTF8Encoding(false).GetBytes(t)))return (AgentConfig)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(AgentConfig)).ReadObject(s);}
 /// <summary>
 /// The pattern needs a line starting with $agentVersion and a single-quoted value of exactly three
 /// numeric parts. For example, '2.4.10' passes, while '2.4' or '2.4.1-beta' throws. The version is
 /// only reported, never compared.
 /// </summary>
 static string ReadInstalledAgentVersion(){string p=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"EvlelixMonitor","agent.ps1");if(!File.Exists(p))throw new InvalidOperationException("The installed Windows monitoring agent script was not found.");string t=File.ReadAllText(p,new System.Text.UTF8Encoding(false,true)).TrimStart('\uFEFF');var m=System.Text.RegularExpressions.Regex.Match(t,@"(?m)^\$agentVersion\s*=\s*'([^']+)'",System.Text.RegularExpressions.RegexOptions.CultureInvariant);if(!m.Success||!System.Text.RegularExpressions.Regex.IsMatch(m.Groups[1].Value,@"^\d+(?:\.\d+){2}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant))throw new InvalidOperationException("Could not read the installed Windows agent version.");return m.Groups[1].Value;}
 /// <summary>
 /// A GUID in "N" format gives each run its own folder. TLS 1.2 is set process-wide before any
 /// download. Trailing slashes are trimmed first, then the URL must be https with a host of
 /// letters, digits, dots or hyphens and an optional port, and no path. The token is only required
 /// to be non-empty. Any failed download throws and ends the run.
 /// </summary>
 void UpgradeWorker(object sender,System.ComponentModel.DoWorkEventArgs e){var bg=(System.ComponentModel.BackgroundWorker)sender;string w=Path.Combine(Path.GetTempPath(),"EvlelixMonitorUpgrade-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(w);try{ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var c=ReadConfig();string installedVersion=ReadInstalledAgentVersion();bg.ReportProgress(0,"Current installed agent version: v"+installedVersion);string url=(c.parent_url??"").Trim().TrimEnd('/');if(!System.Text.RegularExpressions.Regex.IsMatch(url,@"^https://[A-Za-z0-9.-]+(?::[0-9]{1,5})?$")||string.IsNullOrEmpty(c.agent_token))throw new InvalidOperationException("The installed agent configuration is invalid.");var upgrader=Path.Combine(w,"upgrade-windows.ps1");var signature=Path.Combine(w,"upgrade-windows.ps1.sig");var key=Path.Combine(w,"release-signing-public.xml");using(var client=new WebClient()){bg.ReportProgress(0,"Downloading the signed upgrade instructions...");client.DownloadFile(url+"/downloads/upgrade-windows.ps1",upgrader);client.DownloadFile(url+"/downloads/upgrade-windows.ps1.sig",signature);client.DownloadFile(url+"/downloads/release-signing-public.xml",key);}
// The key file counts only after its SHA-256 matches the pinned value, so this check must stay
// ahead of the signature check. BitConverter gives dashed uppercase hex, so dashes are removed and
// the comparison ignores case. Any byte change, even line endings, breaks the match.
// The key is read once, so the bytes hashed are the bytes parsed below.
var keyBytes=File.ReadAllBytes(key);using(var sha=System.Security.Cryptography.SHA256.Create()){string actual=BitConverter.ToString(sha.ComputeHash(keyBytes)).Replace("-","");if(!string.Equals(actual,ExpectedReleaseKeySha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Parent release signing key fingerprint mismatch. Nothing was changed.");}
// VerifyData checks the exact downloaded script bytes against the signature using SHA-256. On
// failure nothing has run yet and the work folder is deleted.
// The script is read through a handle that shares neither writing nor deletion and stays open until
// PowerShell exits, so the bytes checked are the bytes run.
using(var heldScript=new FileStream(upgrader,FileMode.Open,FileAccess.Read,FileShare.Read)){using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider()){using(var sha256=System.Security.Cryptography.SHA256.Create()){rsa.FromXmlString(new StreamReader(new MemoryStream(keyBytes),System.Text.Encoding.ASCII).ReadToEnd());if(!rsa.VerifyData(new BinaryReader(heldScript).ReadBytes((int)heldScript.Length),sha256,File.ReadAllBytes(signature)))throw new InvalidOperationException("Upgrade script signature verification failed. Nothing was changed.");} }
// PowerShell is taken from the system folder rather than found through PATH. The URL pattern
// admits no quotes or spaces, so quoting keeps it a single argument. Redirecting output requires
// UseShellExecute to be false.
bg.ReportProgress(0,"Upgrade instructions verified. Downloading and verifying the agent package...");var powerShell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe");var info=new System.Diagnostics.ProcessStartInfo{FileName=powerShell,Arguments="-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+upgrader+"\" -ParentUrl \""+url+"\"",UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
// Standard output lines become live progress, while standard error is buffered. A null Data marks
// the end of a stream. A nonzero exit code throws with the collected error text, or with a generic
// message if nothing was written to standard error.
using(var process=new System.Diagnostics.Process()){process.StartInfo=info;var errors=new System.Text.StringBuilder();process.OutputDataReceived+=delegate(object s,System.Diagnostics.DataReceivedEventArgs a){if(a.Data!=null)bg.ReportProgress(0,a.Data);};process.ErrorDataReceived+=delegate(object s,System.Diagnostics.DataReceivedEventArgs a){if(a.Data!=null)errors.AppendLine(a.Data);};process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();process.WaitForExit();if(process.ExitCode!=0)throw new InvalidOperationException(string.IsNullOrWhiteSpace(errors.ToString())?"The Windows agent upgrade failed; review the output above.":errors.ToString().Trim());}
}
// Only a run that passes every step sets the result. Errors from deleting the folder are swallowed
// so that any exception from the try block is what reaches the completion handler.
e.Result="Upgrade completed. The Windows agent service is running.";}finally{try{Directory.Delete(w,true);}catch{}}}
 /// <summary>
 /// On failure e.Error holds the exception thrown in the worker, and its message goes to both the
 /// log and a dialog. The button is re-enabled on both paths.
 /// </summary>
 void UpgradeFinished(object sender,System.ComponentModel.RunWorkerCompletedEventArgs e){upgrade.Enabled=true;if(e.Error!=null){output.AppendText("ERROR: "+e.Error.Message+Environment.NewLine);MessageBox.Show(e.Error.Message,"Upgrade failed",MessageBoxButtons.OK,MessageBoxIcon.Error);return;}output.AppendText(Convert.ToString(e.Result)+Environment.NewLine);MessageBox.Show(Convert.ToString(e.Result),Text,MessageBoxButtons.OK,MessageBoxIcon.Information);}
}
/// <summary>
/// Only members marked DataMember are read, and their names match the keys in agent.json.
/// </summary>
[System.Runtime.Serialization.DataContract]
internal sealed class AgentConfig{
 [System.Runtime.Serialization.DataMember(Name="parent_url")]public string parent_url{get;set;}
 [System.Runtime.Serialization.DataMember(Name="agent_token")]public string agent_token{get;set;}
}
/// <summary>
/// Windows Forms requires the STA thread model on the thread that runs the message loop.
/// </summary>
static class UpgradeProgram{[STAThread]static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new AgentUpgradeWindow());}}
