/*
 * Checks a remote JSON manifest for a newer application version and offers a download dialog when
 * one exists. Check fetches the manifest through an injectable delegate, caps its size, parses it,
 * and validates the version, an HTTPS download address and optional notes, then returns a Result.
 * StartCheck runs Check on the thread pool and marshals the outcome back to the owner form's UI
 * thread with BeginInvoke. The shared checking flag blocks a second check while one is in flight.
 * Expected failures become an Unavailable result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class AppUpdateService {
	public enum UpdateStatus {
		NotConfigured,
		UpToDate,
		Available,
		Unavailable
	}

	/// <summary>
	/// Carries the outcome of one check; Version and DownloadUri are only set for Available and
	/// UpToDate.
	/// </summary>
	public sealed class Result {
		public UpdateStatus Status;
		public Version Version;
		public Uri DownloadUri;
		public string ReleaseNotes = "";
		public string Message = "";
	}

	public const string CurrentVersion = "2026.11.12.32";
	public const string ManifestUrl = "https://updates.example/mapatelier/update.json";
	private readonly Version current;
	private readonly string feed;
	private readonly Func<Uri, string> fetch;
	private readonly Action<Uri> openDownload;
	private readonly Action<Form> style;
	/// <summary>
	/// True from the start of a check until its continuation ends or gives up; it stops overlapping
	/// checks from stacking dialogs.
	/// </summary>
	private bool checking;
	public AppUpdateService(string feedUrl, Action<Form> styleForm) : this(CurrentVersion, feedUrl, styleForm, FetchManifest, OpenDownload) {}
	/// <summary>
	/// A null feed becomes "" so Check reports NotConfigured, and null delegates fall back to the
	/// built-in fetch and browser launch. An invalid currentVersion throws FormatException here,
	/// before any check runs.
	/// </summary>
	public AppUpdateService(string currentVersion, string feedUrl, Action<Form> styleForm, Func<Uri,string> fetchManifest, Action<Uri> openDownloadPage) { current = StrictVersion(currentVersion); feed = feedUrl ?? ""; style = styleForm; fetch = fetchManifest 
		?? FetchManifest; openDownload = openDownloadPage ?? OpenDownload; }
	public Result Check() {
		if (string.IsNullOrWhiteSpace(feed)) return new Result { Status = UpdateStatus.NotConfigured, Message = "Le créateur de MapAtelier n’a pas encore activé les mises à jour en ligne." };
		try {
			// The byte cap is repeated here so an injected fetch delegate is bounded too, not only
			// FetchManifest.
			string json = fetch(HttpsUri(feed)); if (json == null || Encoding.UTF8.GetByteCount(json) > 65536) throw new InvalidDataException();
			Dictionary<string,object> d = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 }.DeserializeObject(json) as Dictionary<string,object>; if (d == null) throw new InvalidDataException();
			// Required fields throw when missing or empty; a missing release_notes yields "".
			Version v = StrictVersion(Field(d, "version", true)); Uri dl = HttpsUri(Field(d, "download_url", true)); string notes = Field(d, "release_notes", false);
			// CR, LF and tab are kept so notes can span lines; other control characters or more
			// than 4000 characters reject the whole manifest.
			if (notes.Length > 4000 || notes.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) throw new InvalidDataException();
			// Only a strictly greater version is Available, so a manifest equal to or older than
			// the running version reads as UpToDate.
			return new Result { Status = v > current ? UpdateStatus.Available : UpdateStatus.UpToDate, Version = v, DownloadUri = dl, ReleaseNotes = notes, Message = v > current ? "Une mise à jour de MapAtelier est disponible." : "Tu utilises la dernière version disponible." };
		} catch (Exception ex) { if (!(ex is WebException || ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is OverflowException)) throw; return new Result { Status = UpdateStatus.Unavailable, Message = "Impossible de vérifier les mises à jour pour le moment. Tu peux continuer à utiliser MapAtelier." }; }
	}
	/// <summary>
	/// The local started flag lets only the first Shown event trigger a check, even if the form is
	/// shown again.
	/// </summary>
	public void AttachStartupCheck(Form owner) { if (owner == null) throw new ArgumentNullException("owner"); bool started=false; owner.Shown += delegate { if (!started) { started=true; StartCheck(owner, false); } }; }
	public void CheckNow(Form owner) { StartCheck(owner, true); }
	/// <summary>
	/// If the form is gone or has no handle, the continuation only clears the flag, since
	/// BeginInvoke needs a handle. A faulted task becomes Unavailable. Automatic checks stay silent
	/// unless an update exists, while manual checks always report. A hidden or disabled owner
	/// suppresses all UI.
	/// </summary>
	private void StartCheck(Form owner, bool manual) { if (owner==null) throw new ArgumentNullException("owner"); if (checking || owner.IsDisposed) return; checking = true; Task.Factory.StartNew(Check, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).ContinueWith(task => { if (owner.IsDisposed || !owner.IsHandleCreated) { checking=false; return; } try { owner.BeginInvoke(new Action(delegate { checking=false; if (owner.IsDisposed || !owner.Visible || !owner.Enabled) return; Result r=task.Status==TaskStatus.RanToCompletion?task.Result:new Result{Status=UpdateStatus.Unavailable,Message="Impossible de vérifier les mises à jour pour le moment."}; if (r.Status==UpdateStatus.Available) using (Form f=CreateAvailableDialog(r)) f.ShowDialog(owner); else if (manual) MessageBox.Show(owner,r.Message,"Mises à jour MapAtelier",MessageBoxButtons.OK,MessageBoxIcon.Information); })); } catch(InvalidOperationException) { checking=false; } }, TaskScheduler.Default); }
	public Form CreateAvailableDialog(Result result) {
		// The address is validated again because a caller can build a Result by hand.
		if (result==null || result.Status!=UpdateStatus.Available || result.Version==null || result.DownloadUri==null) throw new ArgumentException("Aucune nouvelle version disponible."); Uri download=HttpsUri(result.DownloadUri.AbsoluteUri);
		// The caller owns the returned form and must dispose it, as StartCheck does with using.
		Form form=new Form{Text="Mise à jour MapAtelier",ClientSize=new Size(540,360),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false}; if(style!=null) style(form);
		// The five rows hold the title (38), version (30), notes (filling the rest), host (30) and
		// buttons (42).
		TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=5}; foreach(int h in new[]{38,30}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,h)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,30)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); form.Controls.Add(root);
		root.Controls.Add(new Label{Text="Une mise à jour est disponible",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font(form.Font.FontFamily,15F)},0,0);
		root.Controls.Add(new Label{Text="Nouvelle version : "+result.Version,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,1);
		root.Controls.Add(new TextBox{Text=string.IsNullOrWhiteSpace(result.ReleaseNotes)?"Une nouvelle version de MapAtelier est disponible.":result.ReleaseNotes,Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,BackColor=form.BackColor,ForeColor=form.ForeColor},0,2);
		// Only the host is shown, so a long path does not crowd the label.
		root.Controls.Add(new Label{Text="Téléchargement : "+download.Host,Dock=DockStyle.Fill,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft},0,3);
		FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Margin=Padding.Empty,WrapContents=false};
		Button later=new Button{Text="Plus tard",Width=110,Height=34,DialogResult=DialogResult.Cancel,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false,BackColor=form.BackColor,ForeColor=form.ForeColor,Margin=new Padding(0,4,8,0)};
		Button downloadButton=new Button{Text="Télécharger",Width=130,Height=34,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false,BackColor=Color.FromArgb(74,128,222),ForeColor=Color.White,Margin=new Padding(0,4,8,0)};
		// On failure to open the browser the dialog stays open; other exception types propagate.
		downloadButton.Click+=delegate { try { openDownload(download); form.DialogResult=DialogResult.OK; form.Close(); } catch(Exception exOpen) { if (!(exOpen is System.ComponentModel.Win32Exception) && !(exOpen is InvalidOperationException)) throw; MessageBox.Show(form,"Le navigateur n’a pas pu être ouvert. Réessaie depuis le bouton Mises à jour.","MapAtelier",MessageBoxButtons.OK,MessageBoxIcon.Information); } };
		// With RightToLeft flow, the first control added, "later", sits at the right edge.
		buttons.Controls.Add(later); buttons.Controls.Add(downloadButton); root.Controls.Add(buttons,0,4); form.CancelButton=later; return form;
	}
	/// <summary>
	/// A present but non-string value throws even for an optional field, so a numeric release_notes
	/// rejects the manifest.
	/// </summary>
	private static string Field(Dictionary<string,object> d, string name, bool required) { object o; if (!d.TryGetValue(name,out o)) { if (required) throw new InvalidDataException(); return ""; } string s=o as string; if (s==null || (required && s.Length==0)) throw new InvalidDataException(); return s; }
	private static Version StrictVersion(string value) { if (value==null || !Regex.IsMatch(value, @"\A(?:0|[1-9][0-9]{0,8})(?:\.(?:0|[1-9][0-9]{0,8})){3}\z")) throw new FormatException(); Version v; if (!Version.TryParse(value,out v)) throw new FormatException(); return v; }
	/// <summary>
	/// Rejects non-absolute or non-HTTPS addresses, an empty host, embedded credentials, fragments,
	/// and anything over 2048 characters.
	/// </summary>
	private static Uri HttpsUri(string value) { Uri u; if (value==null || value.Length>2048 || !Uri.TryCreate(value,UriKind.Absolute,out u) || u.Scheme!=Uri.UriSchemeHttps || string.IsNullOrEmpty(u.Host) || u.UserInfo.Length!=0 || u.Fragment.Length!=0) throw new InvalidDataException(); return u; }
	private static void OpenDownload(Uri uri) { Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true}); }
	/// <summary>
	/// Redirects are not followed, so a 3xx response fails the OK check. The timer aborts the
	/// request after five seconds overall, on top of the per-call timeouts. A missing
	/// Content-Length (-1) passes the header check, so the read loop enforces the 65536-byte cap.
	/// Strict UTF-8 decoding throws on invalid bytes, and Check catches that as an
	/// ArgumentException.
	/// </summary>
	private static string FetchManifest(Uri uri) { HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri); request.Method="GET"; request.UserAgent="MapAtelier-UpdateChecker"; request.Timeout=5000; request.ReadWriteTimeout=5000; request.AllowAutoRedirect=false; request.MaximumResponseHeadersLength=16; request.AutomaticDecompression=DecompressionMethods.None; using (System.Threading.Timer timeout=new System.Threading.Timer(delegate { request.Abort(); }, null, 5000, Timeout.Infinite)) using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) { if (response.StatusCode!=HttpStatusCode.OK || response.ContentLength>65536) throw new InvalidDataException(); using (Stream stream=response.GetResponseStream()) using (MemoryStream memory=new MemoryStream()) { byte[] buffer=new byte[4096]; int n; while ((n=stream.Read(buffer,0,buffer.Length))!=0) { if (memory.Length+n>65536) throw new InvalidDataException(); memory.Write(buffer,0,n); } return new UTF8Encoding(false,true).GetString(memory.ToArray()); } } }
}
