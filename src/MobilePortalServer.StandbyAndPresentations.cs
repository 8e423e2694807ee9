/*
 * Manages two display features: the standby screen and live slide presentations. Standby settings
 * live in _standbyConfig under _standbyLock; they are read from and written to a small JSON file
 * and turned into a JSON payload with a list of media files for clients. Presentation decks are
 * folders under _presentationsDir, holding either slide images or a PDF, with an optional
 * deck.json. ApplyPresentationControl is the single entry point that changes _presState and its
 * auto-play timer under _presLock. Methods ending in "Locked" expect the caller to already hold
 * the matching lock; change events and log messages are raised only after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SchoolBellSystem
{
    public partial class MobilePortalServer
    {
        /// <summary>
        /// Returns full paths of the image files in _standbyDir, sorted by file name without regard
        /// to case. It returns an empty list when the folder is unset or missing. Any IO exception
        /// is swallowed, so the caller gets whatever was collected before the failure.
        /// </summary>
        public List<string> GetStandbyImageFilePaths()
        {
            var paths = new List<string>();
            try
            {
                if (!string.IsNullOrEmpty(_standbyDir) && Directory.Exists(_standbyDir))
                {
                    var files = Directory.GetFiles(_standbyDir).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
                    foreach (var f in files)
                    {
                        if (IsImageFile(f)) paths.Add(f);
                    }
                }
            }
            catch { }
            return paths;
        }

        /// <summary>
        /// Version is set to the current UTC milliseconds so that clients comparing versions see
        /// the change. The config is saved and cloned while the lock is held. The event is raised
        /// after the lock is released, using the object returned by Clone.
        /// </summary>
        public void SetStandbyShowOnMainPc(bool show)
        {
            DisplayStandbyConfig snap;
            lock (_standbyLock)
            {
                _standbyConfig.ShowOnMainPc = show;
                _standbyConfig.Version = NowUtcMs();
                SaveStandbyConfigLocked();
                snap = _standbyConfig.Clone();
            }
            if (StandbyConfigChanged != null) StandbyConfigChanged(snap);
        }

        /// <summary>
        /// Each field is applied only when present and valid; otherwise the value already in
        /// _standbyConfig is kept. Numbers and booleans are read from the quoted "…Str" keys that
        /// SaveStandbyConfigLocked writes. An exception partway through leaves the fields applied
        /// up to that point.
        /// </summary>
        private void LoadStandbyConfig()
        {
            lock (_standbyLock)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_standbyConfigPath) && File.Exists(_standbyConfigPath))
                    {
                        string json = File.ReadAllText(_standbyConfigPath, Encoding.UTF8);
                        // Simple manual parse
                        string mode = ParseJsonField(json, "mode");
                        string activeFile = ParseJsonField(json, "activeFile");
                        string fit = ParseJsonField(json, "fit");
                        string title = ExtractJsonStringFieldEscaped(json, "overlayTitle");
                        string sub = ExtractJsonStringFieldEscaped(json, "overlaySubtitle");
                        string slideSecStr = ParseJsonField(json, "slideSecondsStr");
                        string showMainPcStr = ParseJsonField(json, "showOnMainPcStr");

                        // Only these five modes are accepted; an unknown or missing mode leaves
                        // the current mode unchanged.
                        if (mode == "default" || mode == "black" || mode == "image" || mode == "video" || mode == "slideshow")
                            _standbyConfig.Mode = mode;
                        // Path.GetFileName drops any directory part, so the active file is always
                        // looked up directly inside _standbyDir.
                        if (activeFile != null)
                            _standbyConfig.ActiveFile = Path.GetFileName(activeFile);
                        if (fit == "cover" || fit == "contain")
                            _standbyConfig.Fit = fit;
                        if (title != null) _standbyConfig.OverlayTitle = title;
                        if (sub != null) _standbyConfig.OverlaySubtitle = sub;
                        
                        int sec;
                        // The slide interval is clamped to 3–60 seconds: "120" becomes 60, "1"
                        // becomes 3, and non-numeric text is ignored.
                        if (!string.IsNullOrEmpty(slideSecStr) && int.TryParse(slideSecStr, out sec))
                            _standbyConfig.SlideSeconds = Math.Max(3, Math.Min(60, sec));

                        // Only "true" (any case) or "1" turn the flag on; any other non-empty
                        // value, such as "yes", turns it off.
                        if (!string.IsNullOrEmpty(showMainPcStr))
                            _standbyConfig.ShowOnMainPc = showMainPcStr.Equals("true", StringComparison.OrdinalIgnoreCase) || showMainPcStr == "1";

                        // Verify file exists
                        if (!string.IsNullOrEmpty(_standbyConfig.ActiveFile))
                        {
                            // If the active file no longer exists, it is cleared. Image and video
                            // modes then fall back to "default" because they would have nothing to
                            // show; slideshow mode is kept.
                            string full = Path.Combine(_standbyDir, _standbyConfig.ActiveFile);
                            if (!File.Exists(full))
                            {
                                _standbyConfig.ActiveFile = "";
                                if (_standbyConfig.Mode == "image" || _standbyConfig.Mode == "video")
                                    _standbyConfig.Mode = "default";
                            }
                        }
                        _standbyConfig.Version = NowUtcMs();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Caller must hold _standbyLock. Writes the same keys that LoadStandbyConfig reads, with
        /// SlideSeconds and ShowOnMainPc stored as quoted strings. Null fields are written as their
        /// defaults. A write failure is ignored, so the in-memory config stays changed even if it
        /// was not saved.
        /// </summary>
        private void SaveStandbyConfigLocked()
        {
            try
            {
                if (!Directory.Exists(_standbyDir))
                    Directory.CreateDirectory(_standbyDir);
                
                string json = "{"
                    + "\"mode\":\"" + EscapeJson(_standbyConfig.Mode ?? "default") + "\","
                    + "\"activeFile\":\"" + EscapeJson(_standbyConfig.ActiveFile ?? "") + "\","
                    + "\"fit\":\"" + EscapeJson(_standbyConfig.Fit ?? "cover") + "\","
                    + "\"slideSecondsStr\":\"" + _standbyConfig.SlideSeconds + "\","
                    + "\"overlayTitle\":\"" + EscapeJson(_standbyConfig.OverlayTitle ?? "") + "\","
                    + "\"overlaySubtitle\":\"" + EscapeJson(_standbyConfig.OverlaySubtitle ?? "") + "\","
                    + "\"showOnMainPcStr\":\"" + (_standbyConfig.ShowOnMainPc ? "true" : "false") + "\""
                    + "}";
                File.WriteAllText(_standbyConfigPath, json, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Builds the JSON sent to clients. activeUrl is filled only when the active file exists on
        /// disk. slideSeconds falls back to 8 when it is not positive. The file list is scanned
        /// while _standbyLock is held, so the config and the listing are read together.
        /// </summary>
        private string BuildStandbyConfigJson()
        {
            var sb = new StringBuilder();
            string active, activeUrl;
            lock (_standbyLock)
            {
                active = _standbyConfig.ActiveFile ?? "";
                // The file name is percent-encoded for the query string; "my pic.jpg" gives
                // "/standby_media?file=my%20pic.jpg".
                activeUrl = (!string.IsNullOrEmpty(active) && File.Exists(Path.Combine(_standbyDir, active)))
                            ? "/standby_media?file=" + Uri.EscapeDataString(active) : "";

                sb.Append("{");
                sb.Append("\"mode\":\"").Append(EscapeJson(_standbyConfig.Mode ?? "default")).Append("\",");
                sb.Append("\"activeFile\":\"").Append(EscapeJson(active)).Append("\",");
                sb.Append("\"activeUrl\":\"").Append(EscapeJson(activeUrl)).Append("\",");
                sb.Append("\"fit\":\"").Append(EscapeJson(_standbyConfig.Fit ?? "cover")).Append("\",");
                sb.Append("\"slideSeconds\":").Append(_standbyConfig.SlideSeconds > 0 ? _standbyConfig.SlideSeconds : 8).Append(",");
                sb.Append("\"overlayTitle\":\"").Append(EscapeJson(_standbyConfig.OverlayTitle ?? "")).Append("\",");
                sb.Append("\"overlaySubtitle\":\"").Append(EscapeJson(_standbyConfig.OverlaySubtitle ?? "")).Append("\",");
                sb.Append("\"showOnMainPc\":").Append(_standbyConfig.ShowOnMainPc ? "true" : "false").Append(",");
                sb.Append("\"version\":").Append(_standbyConfig.Version).Append(",");
                sb.Append("\"files\":[");
                if (Directory.Exists(_standbyDir))
                {
                    // Media files are listed newest first by last write time; files that fail
                    // IsStandbyMediaFile are skipped.
                    var files = Directory.GetFiles(_standbyDir)
                                         .OrderByDescending(f => File.GetLastWriteTime(f)).ToList();
                    bool first = true;
                    foreach (string file in files)
                    {
                        if (!IsStandbyMediaFile(file)) continue;
                        string name = Path.GetFileName(file);
                        bool isImage = IsImageFile(file);
                        long size = 0;
                        // A file that cannot be measured is reported with size 0 instead of
                        // aborting the listing.
                        try { size = new FileInfo(file).Length; } catch { }
                        if (!first) sb.Append(",");
                        first = false;
                        sb.Append("{");
                        sb.Append("\"name\":\"").Append(EscapeJson(name)).Append("\",");
                        // The name is percent-encoded first and then JSON-escaped, because the URL
                        // is embedded inside a JSON string.
                        sb.Append("\"url\":\"/standby_media?file=").Append(EscapeJson(Uri.EscapeDataString(name))).Append("\",");
                        sb.Append("\"type\":\"").Append(isImage ? "image" : "video").Append("\",");
                        sb.Append("\"size\":\"").Append(FormatFileSize(size)).Append("\"");
                        sb.Append("}");
                    }
                }
                sb.Append("]}");
            }
            return sb.ToString();
        }

        public void QueueYouTubeCommand(string cmd)
        {
            _pendingYouTubeCommand = cmd;
        }

        /// <summary>
        /// Caller must hold _presLock. Disposes the auto-play timer and clears the field, so a
        /// later Sync starts fresh.
        /// </summary>
        private void StopPresAutoTimerLocked()
        {
            if (_presAutoTimer != null)
            {
                try { _presAutoTimer.Dispose(); } catch { }
                _presAutoTimer = null;
            }
        }

        /// <summary>
        /// Caller must hold _presLock. The existing timer is always discarded first, so every
        /// navigation restarts the countdown from the current moment. A new timer is created only
        /// for an active, auto-playing, non-blacked-out deck with more than one slide. The interval
        /// is clamped: AutoPlaySeconds 90 gives 60000 ms and 0 gives 3000 ms.
        /// </summary>
        private void SyncPresAutoTimerLocked()
        {
            StopPresAutoTimerLocked();
            if (_presState != null && _presState.Active && _presState.AutoPlay && !_presState.Blackout && _presState.SlideCount > 1)
            {
                int sec = Math.Max(3, Math.Min(60, _presState.AutoPlaySeconds));
                int ms = sec * 1000;
                _presAutoTimer = new Timer(OnPresAutoPlayTick, null, ms, ms);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The conditions are checked again under the lock because
        /// the state may have changed between the timer firing and the lock being taken; if
        /// auto-play no longer applies, the timer stops itself.
        /// </summary>
        private void OnPresAutoPlayTick(object state)
        {
            PresentationState snap = null;
            lock (_presLock)
            {
                if (_presState == null || !_presState.Active || !_presState.AutoPlay || _presState.Blackout || _presState.SlideCount <= 1)
                {
                    StopPresAutoTimerLocked();
                    return;
                }

                // The slide advances by one. At the last slide it wraps to 1 when Loop is set;
                // otherwise auto-play switches off and stays on the last slide. For example, with
                // 5 slides, slide 5 and Loop false, it stays on 5 with AutoPlay false.
                if (_presState.CurrentSlide < _presState.SlideCount)
                {
                    _presState.CurrentSlide = _presState.CurrentSlide + 1;
                }
                else if (_presState.Loop)
                {
                    _presState.CurrentSlide = 1;
                }
                else
                {
                    _presState.AutoPlay = false;
                    StopPresAutoTimerLocked();
                }
                _presState.Version = NowUtcMs();
                snap = _presState.Clone();
            }

            if (snap != null && PresentationStateChanged != null)
            {
                // Handler exceptions are swallowed so they do not escape the timer callback.
                try { PresentationStateChanged(snap); } catch { }
            }
        }

        /// <summary>
        /// Passes -1 and nulls as "not given", so only navigation-style ops have an effect.
        /// "start", "set_count" and "delete" do nothing without a deck id, but a snapshot is still
        /// published.
        /// </summary>
        public void NavigatePresentationFromPc(string op)
        {
            ApplyPresentationControl(op, null, -1, null, null, -1, null, null);
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '_' and '-', up to 60 characters; "../Week 3!" becomes
        /// "Week3". The result cannot contain separators or dots, so it stays a single folder name
        /// under _presentationsDir.
        /// </summary>
        private static string SanitizeDeckId(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < raw.Length && sb.Length < 60; i++)
            {
                char c = raw[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compares digit runs by numeric value and other characters without regard to case, so
        /// "Slide2.png" sorts before "Slide10.png". When all compared parts tie, the shorter string
        /// comes first: "a1" sorts before "a01".
        /// </summary>
        private static int NaturalStringCompare(string a, string b)
        {
            a = a ?? ""; b = b ?? ""; int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    long numA = 0, numB = 0;
                    while (i < a.Length && char.IsDigit(a[i]))
                    {
                        numA = numA * 10 + (a[i] - '0');
                        i++;
                    }
                    while (j < b.Length && char.IsDigit(b[j]))
                    {
                        numB = numB * 10 + (b[j] - '0');
                        j++;
                    }
                    if (numA != numB) return numA.CompareTo(numB);
                }
                else
                {
                    char charA = char.ToLowerInvariant(a[i]);
                    char charB = char.ToLowerInvariant(b[j]);
                    if (charA != charB) return charA.CompareTo(charB);
                    i++; j++;
                }
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Estimates page count by scanning the raw bytes, not by parsing the PDF. ASCII decoding
        /// keeps one character per byte. It counts "/Type /Page" markers, takes the largest
        /// "/Count" value, and returns the bigger of the two, with a minimum of 1. A missing file
        /// or any error also returns 1.
        /// </summary>
        public static int CountPdfPages(string pdfPath)
        {
            try
            {
                if (!File.Exists(pdfPath)) return 1;
                byte[] bytes = File.ReadAllBytes(pdfPath);
                string text = Encoding.ASCII.GetString(bytes);
                
                int pageCount = 0;
                int searchPos = 0;
                while (searchPos < text.Length)
                {
                    int pos = text.IndexOf("/Type", searchPos, StringComparison.Ordinal);
                    if (pos < 0) break;
                    // Skips past "/Type" and any whitespace before checking for "/Page".
                    int p = pos + 5;
                    while (p < text.Length && (text[p] == ' ' || text[p] == '\t' || text[p] == '\r' || text[p] == '\n')) p++;
                    if (p + 5 <= text.Length && text.Substring(p, 5) == "/Page")
                    {
                        char next = p + 5 < text.Length ? text[p + 5] : ' ';
                        // Requiring a non-letter after "/Page" excludes "/Pages" tree nodes and
                        // longer names, so only leaf page objects are counted.
                        if (next != 's' && !char.IsLetterOrDigit(next))
                        {
                            pageCount++;
                        }
                    }
                    searchPos = p + 1;
                }

                int maxCount = 0;
                searchPos = 0;
                while (searchPos < text.Length)
                {
                    int pos = text.IndexOf("/Count", searchPos, StringComparison.Ordinal);
                    if (pos < 0) break;
                    int p = pos + 6;
                    while (p < text.Length && (text[p] == ' ' || text[p] == '\t' || text[p] == '\r' || text[p] == '\n')) p++;
                    int num = 0; int digits = 0;
                    // At most 5 digits are read, and values above 500 are ignored. This covers
                    // files whose page objects are not visible as plain "/Type /Page" text.
                    while (p < text.Length && char.IsDigit(text[p]) && digits < 5)
                    {
                        num = num * 10 + (text[p] - '0');
                        p++; digits++;
                    }
                    if (digits > 0 && num > maxCount && num <= 500) maxCount = num;
                    searchPos = p + 1;
                }

                int final = Math.Max(pageCount, maxCount);
                return final > 0 ? final : 1;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Tries two converters in turn and returns true as soon as one produces output in deckDir.
        /// The first is PowerPoint via late-bound COM, producing PNG slides. The second is
        /// LibreOffice producing a PDF. Whenever false is returned, errMsg ends as the fixed
        /// message at the bottom; an earlier COM exception message does not survive.
        /// </summary>
        private static bool TryConvertPowerPointToDeck(string pptPath, string deckDir, out string outKind, out List<string> outSlides, out string outPdfFile, out string errMsg)
        {
            outKind = "slides";
            outSlides = new List<string>();
            outPdfFile = "";
            errMsg = "";

            // Try 1: PowerPoint COM automation exporting PNG slide images
            object pptApp = null;
            object presentations = null;
            object presentation = null;
            try
            {
                Type pptType = Type.GetTypeFromProgID("PowerPoint.Application");
                if (pptType != null)
                {
                    pptApp = Activator.CreateInstance(pptType);
                    presentations = pptType.InvokeMember("Presentations", System.Reflection.BindingFlags.GetProperty, null, pptApp, null);
                    
                    // Open(FileName, ReadOnly:=msoTrue, Untitled:=msoFalse, WithWindow:=msoFalse)
                    presentation = presentations.GetType().InvokeMember("Open", System.Reflection.BindingFlags.InvokeMethod, null, presentations, new object[] { pptPath, -1, 0, 0 });
                    
                    // Export(Path, FilterName, ScaleWidth, ScaleHeight) to extract slides at 1080p
                    presentation.GetType().InvokeMember("Export", System.Reflection.BindingFlags.InvokeMethod, null, presentation, new object[] { deckDir, "PNG", 1920, 1080 });

                    // Cleanup COM safely
                    try { presentation.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, presentation, null); } catch { }
                    try { pptType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, pptApp, null); } catch { }

                    // Every PNG in deckDir is taken as a slide and sorted naturally, so exported
                    // names like Slide2 come before Slide10.
                    var pngFiles = Directory.GetFiles(deckDir, "*.png").Select(f => Path.GetFileName(f)).ToList();
                    pngFiles.Sort(NaturalStringCompare);

                    if (pngFiles.Count > 0)
                    {
                        outKind = "slides";
                        outSlides = pngFiles;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            finally
            {
                // COM references are released in reverse order of acquisition whether the export
                // succeeded or threw.
                try { if (presentation != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(presentation); } catch { }
                try { if (presentations != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(presentations); } catch { }
                try { if (pptApp != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pptApp); } catch { }
            }

            // Try 2: Headless LibreOffice soffice conversion to PDF
            try
            {
                // LibreOffice is found only at these two install paths; PATH is not searched.
                string[] sofficePaths = {
                    @"C:\Program Files\LibreOffice\program\soffice.exe",
                    @"C:\Program Files (x86)\LibreOffice\program\soffice.exe"
                };
                string soffice = sofficePaths.FirstOrDefault(p => File.Exists(p));
                if (!string.IsNullOrEmpty(soffice))
                {
                    var psi = new ProcessStartInfo(soffice, $"--headless --convert-to pdf --outdir \"{deckDir}\" \"{pptPath}\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var proc = Process.Start(psi))
                    {
                        // WaitForExit returns after 35 seconds even if the converter is still
                        // running; the PDF check then runs on whatever exists at that moment.
                        if (proc != null) proc.WaitForExit(35000);
                    }
                    
                    // The first PDF found in deckDir is used, regardless of its name.
                    string pdfPath = Directory.GetFiles(deckDir, "*.pdf").FirstOrDefault();
                    if (!string.IsNullOrEmpty(pdfPath) && File.Exists(pdfPath))
                    {
                        outKind = "pdf";
                        outPdfFile = Path.GetFileName(pdfPath);
                        return true;
                    }
                }
            }
            catch { }

            errMsg = "Microsoft PowerPoint (or LibreOffice) is not installed on this Bell System PC. Please export your slides as PDF or JPG/PNG images and upload directly!";
            return false;
        }

        /// <summary>
        /// Writes deck.json in the deck's folder, creating the folder if needed. Missing values get
        /// defaults: slideCount 1 and createdUtcMs set to now. IO exceptions are not caught here
        /// and reach the caller.
        /// </summary>
        private void SaveDeckMetadata(PresentationDeckInfo deck)
        {
            if (deck == null || string.IsNullOrEmpty(deck.Id)) return;
            string dir = Path.Combine(_presentationsDir, deck.Id);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            sb.Append("{\"id\":\"").Append(EscapeJson(deck.Id)).Append("\",");
            sb.Append("\"name\":\"").Append(EscapeJson(deck.Name ?? deck.Id)).Append("\",");
            sb.Append("\"kind\":\"").Append(EscapeJson(deck.Kind ?? "slides")).Append("\",");
            sb.Append("\"slideCount\":").Append(deck.SlideCount > 0 ? deck.SlideCount : 1).Append(",");
            sb.Append("\"pdfFile\":\"").Append(EscapeJson(deck.PdfFile ?? "")).Append("\",");
            sb.Append("\"createdUtcMs\":").Append(deck.CreatedUtcMs > 0 ? deck.CreatedUtcMs : NowUtcMs()).Append(",");
            sb.Append("\"slides\":[");
            if (deck.Slides != null)
            {
                for (int i = 0; i < deck.Slides.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append("\"").Append(EscapeJson(deck.Slides[i])).Append("\"");
                }
            }
            sb.Append("]}");
            File.WriteAllText(Path.Combine(dir, "deck.json"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Returns null for an empty sanitized id, a missing folder, or a deck with no usable
        /// content. Values from deck.json overlay the defaults. The stored "slides" array is not
        /// read; image decks are always rebuilt from the files in the folder.
        /// </summary>
        private PresentationDeckInfo LoadDeckInfo(string deckId)
        {
            deckId = SanitizeDeckId(deckId);
            if (string.IsNullOrEmpty(deckId)) return null;
            string dir = Path.Combine(_presentationsDir, deckId);
            if (!Directory.Exists(dir)) return null;

            string meta = Path.Combine(dir, "deck.json");
            var deck = new PresentationDeckInfo { Id = deckId, Name = deckId, Kind = "slides", SlideCount = 0, Slides = new List<string>(), PdfFile = "", CreatedUtcMs = 0L };

            if (File.Exists(meta))
            {
                try
                {
                    string json = File.ReadAllText(meta, Encoding.UTF8);
                    string n = ExtractJsonStringFieldEscaped(json, "name");
                    string k = ExtractJsonStringFieldEscaped(json, "kind");
                    string p = ExtractJsonStringFieldEscaped(json, "pdfFile");
                    if (!string.IsNullOrEmpty(n)) deck.Name = n;
                    if (!string.IsNullOrEmpty(k)) deck.Kind = k.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(p)) deck.PdfFile = Path.GetFileName(p);

                    // The number must follow the key directly with no whitespace, which matches
                    // SaveDeckMetadata's compact output. 13 is the length of "\"slideCount\":".
                    int sIdx = json.IndexOf("\"slideCount\":", StringComparison.Ordinal);
                    if (sIdx >= 0)
                    {
                        int p2 = sIdx + 13; int num = 0;
                        while (p2 < json.Length && char.IsDigit(json[p2])) { num = num * 10 + (json[p2] - '0'); p2++; }
                        if (num > 0) deck.SlideCount = num;
                    }
                    
                    int cIdx = json.IndexOf("\"createdUtcMs\":", StringComparison.Ordinal);
                    if (cIdx >= 0)
                    {
                        // 15 is the length of "\"createdUtcMs\":".
                        int p2 = cIdx + 15; long num = 0;
                        while (p2 < json.Length && char.IsDigit(json[p2])) { num = num * 10 + (json[p2] - '0'); p2++; }
                        if (num > 0) deck.CreatedUtcMs = num;
                    }
                }
                catch { }
            }

            // Fallback for PDF
            if (deck.Kind == "pdf")
            {
                // A PDF deck without a recorded file name uses the first PDF in its folder. It is
                // rejected when no PDF exists. Its page count is estimated only when none is
                // stored.
                if (string.IsNullOrEmpty(deck.PdfFile))
                {
                    string firstPdf = Directory.GetFiles(dir, "*.pdf").FirstOrDefault();
                    if (!string.IsNullOrEmpty(firstPdf)) deck.PdfFile = Path.GetFileName(firstPdf);
                }
                if (string.IsNullOrEmpty(deck.PdfFile) || !File.Exists(Path.Combine(dir, deck.PdfFile))) return null;
                if (deck.SlideCount <= 0) deck.SlideCount = CountPdfPages(Path.Combine(dir, deck.PdfFile));
            }
            else
            {
                // Any kind other than "pdf" is treated as an image deck. The slide list and count
                // always come from the image files present, so added or removed images are picked
                // up.
                var slideFiles = Directory.GetFiles(dir).Where(f => IsImageFile(f)).Select(f => Path.GetFileName(f)).ToList();
                slideFiles.Sort(NaturalStringCompare);
                if (slideFiles.Count == 0) return null;
                deck.Slides = slideFiles;
                deck.SlideCount = slideFiles.Count;
            }
            return deck;
        }

        /// <summary>
        /// Loads every subfolder as a deck and drops the ones that fail to load. A folder whose
        /// name changes under SanitizeDeckId, such as "My Deck", is looked up as "MyDeck" and is
        /// therefore dropped. The list is sorted newest first; decks without createdUtcMs (0) come
        /// last.
        /// </summary>
        private List<PresentationDeckInfo> ListPresentationDecks()
        {
            var list = new List<PresentationDeckInfo>();
            try
            {
                if (!Directory.Exists(_presentationsDir)) return list;
                foreach (string d in Directory.GetDirectories(_presentationsDir))
                {
                    string id = Path.GetFileName(d);
                    var deck = LoadDeckInfo(id);
                    if (deck != null) list.Add(deck);
                }
                list.Sort((a, b) => b.CreatedUtcMs.CompareTo(a.CreatedUtcMs));
            }
            catch { }
            return list;
        }

        public PresentationState GetPresentationStateSnapshot()
        {
            lock (_presLock)
            {
                // When no state exists yet, an inactive placeholder with one slide is returned
                // instead of null.
                return _presState != null ? _presState.Clone() : new PresentationState { Active = false, CurrentSlide = 1, SlideCount = 1, Version = 1L };
            }
        }

        /// <summary>
        /// Returns "" unless an active image deck is loaded and the slide file exists. CurrentSlide
        /// is 1-based and is clamped into the list: 0 maps to the first slide, and 9 with 5 slides
        /// maps to the fifth.
        /// </summary>
        public string GetPresentationSlideImagePath(PresentationState st)
        {
            if (st == null || !st.Active || st.Kind != "slides" || string.IsNullOrEmpty(st.DeckId) || st.Slides == null || st.Slides.Count == 0)
                return "";
            int idx = Math.Max(0, Math.Min(st.Slides.Count - 1, st.CurrentSlide - 1));
            string path = Path.Combine(Path.Combine(_presentationsDir, SanitizeDeckId(st.DeckId)), Path.GetFileName(st.Slides[idx]));
            return File.Exists(path) ? path : "";
        }

        /// <summary>
        /// Applies one named op to _presState under _presLock. -1 and null arguments mean "not
        /// given", and arguments an op doesn't use are ignored. The op is trimmed and lowercased,
        /// so " Next " works. _presState must already exist. A snapshot is always returned and
        /// published, even for unknown ops or ops that changed nothing.
        /// </summary>
        private PresentationState ApplyPresentationControl(string op, string deckId, int slideNum, bool? blackout, bool? autoPlay, int autoSec, bool? loop, bool? showMainPc)
        {
            PresentationState snap = null;
            string statusMsg = null;

            op = (op ?? "").Trim().ToLowerInvariant();

            lock (_presLock)
            {
                // An unknown deck leaves the state unchanged. An out-of-range starting slide
                // becomes 1. AutoPlay and Loop carry over from the previous presentation, so the
                // timer restarts if auto-play was on.
                if (op == "start")
                {
                    var dk = LoadDeckInfo(deckId);
                    if (dk != null)
                    {
                        _presState.Active = true;
                        _presState.DeckId = dk.Id;
                        _presState.DeckName = dk.Name;
                        _presState.Kind = dk.Kind;
                        _presState.SlideCount = dk.SlideCount > 0 ? dk.SlideCount : 1;
                        _presState.Slides = dk.Slides != null ? new List<string>(dk.Slides) : new List<string>();
                        _presState.PdfFile = dk.PdfFile ?? "";
                        _presState.CurrentSlide = (slideNum >= 1 && slideNum <= _presState.SlideCount) ? slideNum : 1;
                        _presState.Blackout = false;
                        if (showMainPc.HasValue) _presState.ShowOnMainPc = showMainPc.Value;
                        _presState.Version = NowUtcMs();
                        SyncPresAutoTimerLocked();
                        statusMsg = $"📊 Presentation LIVE: \"{dk.Name}\" ({_presState.SlideCount} slides)";
                    }
                }
                else if (op == "stop")
                {
                    _presState.Active = false;
                    _presState.Blackout = false;
                    _presState.AutoPlay = false;
                    StopPresAutoTimerLocked();
                    _presState.Version = NowUtcMs();
                    statusMsg = "⏹ Live Presentation stopped.";
                }
                else if (op == "next" && _presState.Active)
                {
                    // At the last slide, "next" wraps to 1 only when Loop is set; otherwise it
                    // stays put. Navigation always clears blackout.
                    if (_presState.CurrentSlide < _presState.SlideCount) _presState.CurrentSlide += 1;
                    else if (_presState.Loop) _presState.CurrentSlide = 1;
                    _presState.Blackout = false;
                    _presState.Version = NowUtcMs();
                    SyncPresAutoTimerLocked();
                }
                else if (op == "prev" && _presState.Active)
                {
                    if (_presState.CurrentSlide > 1) _presState.CurrentSlide -= 1;
                    else if (_presState.Loop) _presState.CurrentSlide = _presState.SlideCount;
                    _presState.Blackout = false;
                    _presState.Version = NowUtcMs();
                    SyncPresAutoTimerLocked();
                }
                else if (op == "goto" && _presState.Active && slideNum >= 1)
                {
                    // The target is clamped into range: 99 in a 10-slide deck goes to 10.
                    _presState.CurrentSlide = Math.Max(1, Math.Min(_presState.SlideCount, slideNum));
                    _presState.Blackout = false;
                    _presState.Version = NowUtcMs();
                    SyncPresAutoTimerLocked();
                }
                else if (op == "blackout" && _presState.Active)
                {
                    // Without an explicit value, blackout toggles. Sync stops the timer during
                    // blackout and restarts it afterward.
                    _presState.Blackout = blackout.HasValue ? blackout.Value : !_presState.Blackout;
                    _presState.Version = NowUtcMs();
                    SyncPresAutoTimerLocked();
                }
                else if (op == "autoplay")
                {
                    // An interval outside 3–60 is ignored and the previous one is kept; the -1
                    // passed for "not given" falls into this case. AutoPlay can be set while
                    // inactive, but the timer runs only for an active deck.
                    if (autoSec >= 3 && autoSec <= 60) _presState.AutoPlaySeconds = autoSec;
                    if (loop.HasValue) _presState.Loop = loop.Value;
                    if (autoPlay.HasValue) _presState.AutoPlay = autoPlay.Value;
                    else _presState.AutoPlay = !_presState.AutoPlay;
                    _presState.Version = NowUtcMs();
                    SyncPresAutoTimerLocked();
                }
                else if (op == "mainpc")
                {
                    _presState.ShowOnMainPc = showMainPc.HasValue ? showMainPc.Value : !_presState.ShowOnMainPc;
                    _presState.Version = NowUtcMs();
                }
                else if (op == "set_count" && !string.IsNullOrEmpty(deckId) && slideNum >= 1)
                {
                    // Only PDF decks get the corrected page count written to deck.json. The live
                    // state is updated for whichever deck is active under that sanitized id, and
                    // the current slide is pulled back if it is now past the end.
                    var dk = LoadDeckInfo(deckId);
                    if (dk != null && dk.Kind == "pdf" && dk.SlideCount != slideNum)
                    {
                        dk.SlideCount = slideNum;
                        SaveDeckMetadata(dk);
                    }
                    if (_presState.Active && string.Equals(_presState.DeckId, SanitizeDeckId(deckId), StringComparison.OrdinalIgnoreCase))
                    {
                        _presState.SlideCount = slideNum;
                        if (_presState.CurrentSlide > slideNum) _presState.CurrentSlide = slideNum;
                        _presState.Version = NowUtcMs();
                        SyncPresAutoTimerLocked();
                    }
                }
                else if (op == "delete" && !string.IsNullOrEmpty(deckId))
                {
                    string safeId = SanitizeDeckId(deckId);
                    if (!string.IsNullOrEmpty(safeId))
                    {
                        // If the deleted deck is the loaded one, the presentation is shut down
                        // even when it is not active, so nothing points at the removed folder.
                        if (string.Equals(_presState.DeckId, safeId, StringComparison.OrdinalIgnoreCase))
                        {
                            _presState.Active = false;
                            _presState.DeckId = ""; _presState.DeckName = ""; _presState.PdfFile = "";
                            if (_presState.Slides != null) _presState.Slides.Clear();
                            _presState.Blackout = false; _presState.AutoPlay = false;
                            StopPresAutoTimerLocked();
                            _presState.Version = NowUtcMs();
                        }
                        string deckDirPath = Path.Combine(_presentationsDir, safeId);
                        if (Directory.Exists(deckDirPath)) {
                            // A failed delete is ignored, but the status message is still logged
                            // whenever the folder existed.
                            try { Directory.Delete(deckDirPath, true); } catch { }
                            statusMsg = $"🗑\uFE0F Deleted presentation deck: {safeId}";
                        }
                    }
                }
                snap = _presState.Clone();
            }

            // Only start, stop and delete set a status message; other ops are published without
            // being logged.
            if (!string.IsNullOrEmpty(statusMsg) && LogMessage != null) LogMessage(statusMsg);
            if (snap != null && PresentationStateChanged != null) { try { PresentationStateChanged(snap); } catch { } }
            return snap;
        }
    }
}
