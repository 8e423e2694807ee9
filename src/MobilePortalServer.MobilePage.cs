/*
 * Builds the single web page that phones and desktop browsers load as a remote console for the
 * bell, PA microphone, media, YouTube queue, slide presentation and projector-standby features.
 * All markup, styles and script live in one string, and the script drives the server only through
 * HTTP calls such as /action, /status, /playback_state and the live microphone endpoints. Two
 * polling loops keep the page current: server status every 6 seconds, and playback state every 1.5
 * seconds while media is active or every 3 seconds when idle. Most buttons post a command and then
 * poll again shortly after, so the page shows the server's reply rather than its own guess.
 */
using System;

namespace SchoolBellSystem
{
    public partial class MobilePortalServer
    {
        /// <summary>
        /// Returns one verbatim string literal, so every call yields the same text and no
        /// per-request data is inserted into it. Inside the literal each doubled quote becomes a
        /// single quote in the output, which is why HTML attributes and script strings appear with
        /// doubled quotes; any edit must keep that doubling or the C# literal ends early. Braces
        /// need no escaping because the literal is not interpolated, so CSS rules and script blocks
        /// are written as-is. Run-time values such as the HTTPS port reach the page later through
        /// the /status poll, not through this method.
        /// </summary>
        private string GetMobileHtml()
        {
            // On the live microphone path, each 2048-sample frame is resampled to 22050 Hz by
            // linear interpolation, and the fractional read position carries over between frames
            // so no samples are lost at frame edges. With a 48000 Hz input the ratio is about
            // 2.177, so one frame yields 941 samples, or 1882 bytes of 16-bit PCM. Over HTTP, two
            // frames reach the 3600-byte batch threshold, and the send queue keeps at most four
            // pending batches. A stalled link therefore drops old audio instead of falling further
            // behind. If a hold-to-talk press is released while the permission prompt is open,
            // startLiveStreaming stops the new stream and closes the context instead of going on
            // air.
            return @"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""UTF-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
  <title>School Bell &amp; PA Console (Phone &amp; PC) - Contoso Integrators</title>
  <link rel=""icon"" type=""image/png"" href=""/logo.png"">
  <link rel=""apple-touch-icon"" href=""/logo.png"">
  <style>
    * { box-sizing: border-box; margin: 0; padding: 0; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; }
    body { background-color: #0b1329; color: #f8fafc; padding: 12px; -webkit-tap-highlight-color: transparent; }
    .console-shell { width: 100%; max-width: 560px; margin: 0 auto; }
    .header { text-align: center; padding: 14px 14px 12px; background: linear-gradient(135deg, #1e293b 0%, #0f172a 100%); border-radius: 14px; border: 1px solid #334155; margin-bottom: 12px; box-shadow: 0 4px 14px rgba(0,0,0,0.3); }
    .header-brand { text-decoration: none; display: flex; align-items: center; justify-content: center; gap: 10px; margin-bottom: 5px; }
    .header h1 { font-size: 18px; color: #f1f5f9; margin-bottom: 0; font-weight: 800; letter-spacing: -0.3px; }
    .header p { font-size: 11.5px; color: #94a3b8; }
    .badge { display: inline-block; background: #065f46; color: #34d399; font-size: 10.5px; font-weight: bold; padding: 3px 10px; border-radius: 12px; margin-top: 6px; }
    .console-grid { display: flex; flex-direction: column; gap: 0; }
    .console-col { display: flex; flex-direction: column; min-width: 0; }
    .card { background: #1e293b; border: 1px solid #334155; border-radius: 14px; padding: 14px; margin-bottom: 12px; box-shadow: 0 4px 12px rgba(0,0,0,0.22); }
    .card h2 { font-size: 14.5px; margin-bottom: 8px; color: #f8fafc; display: flex; align-items: center; justify-content: space-between; gap: 8px; font-weight: 700; flex-wrap: wrap; }
    .card p { font-size: 11.5px; color: #94a3b8; line-height: 1.4; }
    .btn { display: block; width: 100%; border: none; border-radius: 10px; font-size: 13.5px; font-weight: bold; cursor: pointer; text-align: center; padding: 11px 12px; transition: transform 0.1s, opacity 0.2s, filter 0.15s; user-select: none; }
    .btn:active { transform: scale(0.97); opacity: 0.9; }
    .btn-sky { background: #0284c7; color: white; box-shadow: 0 3px 10px rgba(2,132,199,0.28); }
    .btn-emerald { background: #059669; color: white; box-shadow: 0 3px 10px rgba(5,150,105,0.28); }
    .btn-amber { background: #d97706; color: white; box-shadow: 0 3px 10px rgba(217,119,6,0.28); }
    .btn-rose { background: #e11d48; color: white; box-shadow: 0 3px 10px rgba(225,29,72,0.28); }
    .btn-slate { background: #475569; color: white; }
    .grid-2 { display: grid; grid-template-columns: 1fr 1fr; gap: 8px; margin-top: 8px; }
    .file-input-wrapper { margin: 10px 0 8px; }
    .hidden-file-input { position: absolute !important; left: -9999px !important; top: -9999px !important; width: 1px !important; height: 1px !important; opacity: 0 !important; pointer-events: none !important; }
    .file-btn { display: block; width: 100%; background: #334155; border: 1px dashed #64748b; border-radius: 10px; padding: 12px; text-align: center; color: #cbd5e1; font-size: 13px; font-weight: 600; cursor: pointer; user-select: none; transition: background 0.15s; }
    .file-btn:active { background: #475569; }
    .file-chosen { font-size: 11.5px; color: #94a3b8; margin-top: 5px; text-align: center; word-break: break-all; }
    .progress-bar { width: 100%; height: 7px; background: #0f172a; border-radius: 6px; overflow: hidden; margin: 8px 0; display: none; }
    .progress-fill { width: 0%; height: 100%; background: #38bdf8; transition: width 0.2s; }
    .footer { text-align: center; font-size: 11px; color: #64748b; margin-top: 8px; padding-bottom: 12px; }
    #statusAlert { padding: 10px 12px; border-radius: 10px; font-size: 12.5px; text-align: center; margin-bottom: 12px; display: none; font-weight: bold; }
    .ptt-btn { height: 78px; font-size: 17px; border-radius: 13px; background: linear-gradient(135deg, #0284c7 0%, #0369a1 100%); color: white; box-shadow: 0 5px 16px rgba(2,132,199,0.38); display: flex; flex-direction: column; align-items: center; justify-content: center; touch-action: none; }
    .ptt-btn.recording { background: linear-gradient(135deg, #dc2626 0%, #991b1b 100%) !important; animation: pulse 1s infinite alternate; box-shadow: 0 0 22px rgba(220,38,38,0.7) !important; }
    @keyframes pulse { from { transform: scale(0.98); } to { transform: scale(1.02); } }

    /* Top Master Volume & Remote Broadcast Dock */
    .master-dock { border: 1.5px solid #0284c7; background: linear-gradient(135deg, #172554 0%, #0f172a 60%, #1e293b 100%); padding: 13px 15px; margin-bottom: 14px; }
    .master-dock-grid { display: flex; flex-direction: column; gap: 12px; }
    .master-vol-zone { display: flex; flex-direction: column; gap: 8px; }
    .master-media-zone { display: flex; flex-direction: column; gap: 8px; border-top: 1px dashed #334155; padding-top: 10px; }
    .media-transport-grid { display: grid; grid-template-columns: repeat(3, 1fr); gap: 6px; }
    .media-util-grid { display: grid; grid-template-columns: 1fr 1fr; gap: 6px; }
    .scroll-list { max-height: 230px; overflow-y: auto; padding-right: 3px; }
    .scroll-list::-webkit-scrollbar { width: 6px; }
    .scroll-list::-webkit-scrollbar-track { background: #0f172a; border-radius: 6px; }
    .scroll-list::-webkit-scrollbar-thumb { background: #475569; border-radius: 6px; }
    details.compact-fold { background: rgba(15,23,42,0.72); border: 1px solid #334155; border-radius: 9px; padding: 7px 9px; margin-bottom: 8px; }
    details.compact-fold > summary { font-size: 11px; color: #c4b5fd; font-weight: 700; cursor: pointer; list-style: none; display: flex; align-items: center; justify-content: space-between; user-select: none; }
    details.compact-fold > summary::-webkit-details-marker { display: none; }
    details.compact-fold[open] > summary { margin-bottom: 8px; padding-bottom: 6px; border-bottom: 1px dashed #334155; }

    @media (hover: hover) {
      .btn:hover { filter: brightness(1.08); }
      .file-btn:hover { background: #3f4f66; border-color: #38bdf8; }
    }

    /* Medium Desktop / Tablet / Split-Screen PC (860px - 1239px) */
    @media (min-width: 860px) {
      body { padding: 14px 18px; }
      .console-shell { max-width: 1200px; }
      .header { display: flex; align-items: center; justify-content: space-between; text-align: left; padding: 11px 18px; margin-bottom: 12px; }
      .header-brand { justify-content: flex-start; margin-bottom: 2px; }
      .header h1 { font-size: 19px; }
      .header .badge { margin-top: 0; font-size: 11px; padding: 5px 12px; }
      .master-dock { padding: 13px 16px; margin-bottom: 14px; }
      .master-dock-grid { display: grid; grid-template-columns: minmax(290px, 1fr) minmax(380px, 1.45fr); gap: 16px; align-items: center; }
      .master-media-zone { border-top: none; border-left: 1px dashed #334155; padding-top: 0; padding-left: 16px; }
      .media-transport-grid { grid-template-columns: repeat(6, 1fr); }
      .console-grid { display: grid; grid-template-columns: 1fr 1fr; gap: 14px; align-items: start; }
      .console-col-ops { grid-column: 1 / -1; display: grid; grid-template-columns: 1fr 1fr; gap: 14px; align-items: start; }
      .card { padding: 15px; margin-bottom: 14px; }
      .ptt-btn { height: 70px; font-size: 16px; }
    }

    /* Full PC Broadcast Control Desk (1240px+: 3 Balanced Columns) */
    @media (min-width: 1240px) {
      body { padding: 14px 22px; }
      .console-shell { max-width: 1620px; }
      .master-dock-grid { grid-template-columns: minmax(340px, 1.05fr) minmax(560px, 1.95fr); gap: 20px; }
      .console-grid { grid-template-columns: minmax(320px, 1fr) minmax(400px, 1.26fr) minmax(320px, 1fr); gap: 16px; align-items: start; }
      .console-col-ops { grid-column: auto; display: flex; flex-direction: column; gap: 0; }
      .card { padding: 15px 16px; margin-bottom: 14px; }
      .scroll-list { max-height: 260px; }
    }
  </style>
</head>
<body>
<div class=""console-shell"">

  <div class=""header"">
    <div>
      <a href=""https://www.contoso-integrators.example"" target=""_blank"" class=""header-brand"">
        <img src=""/logo.png"" style=""width:34px; height:34px; border-radius:8px; object-fit:contain; background:rgba(255,255,255,0.08); padding:2px;"" alt=""Contoso Integrators"" onerror=""this.style.display='none'"">
        <h1>School Bell Automation System</h1>
      </a>
      <p><a href=""https://www.contoso-integrators.example"" target=""_blank"" style=""color:#38bdf8; text-decoration:none; font-weight:600;"">Contoso Integrators (www.contoso-integrators.example)</a> &bull; Teacher Web Console (Phone &amp; PC)</p>
    </div>
    <div class=""badge"">🟢 Online &bull; Wi-Fi / LAN Connected</div>
  </div>

  <div id=""statusAlert""></div>

  <!-- LIVE SYSTEM ALERT BANNERS (Emergency, Speaker Health, Holiday Pause, Auto-Shutdown) -->
  <div id=""mobileEmergencyBanner"" style=""display:none; background:#991b1b; border:2px solid #fca5a5; border-radius:12px; padding:12px 14px; margin-bottom:12px; text-align:center;"">
    <div style=""font-size:14px; font-weight:800; color:#fff; margin-bottom:8px;"">🚨 EMERGENCY ALERT SIREN ACTIVE ON SCHOOL SPEAKERS!</div>
    <button type=""button"" class=""btn"" style=""background:#ffffff; color:#991b1b; font-weight:800; padding:10px; font-size:13.5px;"" onclick=""stopEmergencyFromMobile()"">⏹ STOP / SILENCE EMERGENCY SIREN</button>
  </div>

  <div id=""mobileAudioWarnBanner"" style=""display:none; background:#78350f; border:1px solid #fbbf24; border-radius:12px; padding:11px 13px; margin-bottom:12px;"">
    <div id=""mobileAudioWarnText"" style=""font-size:12px; color:#fef3c7; font-weight:600; line-height:1.4; margin-bottom:8px;"">⚠️ Speaker / Amplifier Warning</div>
    <button type=""button"" class=""btn btn-amber"" style=""padding:8px 10px; font-size:12px;"" onclick=""unmutePcFromMobile()"">🔊 Unmute &amp; Fix PC Speakers</button>
  </div>

  <div id=""mobileHolidayBanner"" style=""display:none; background:#713f12; border:1px solid #facc15; border-radius:12px; padding:10px 13px; margin-bottom:12px;"">
    <div style=""font-size:12px; color:#fef9c3; font-weight:600; margin-bottom:7px;"">🌴 Holiday / Pause Mode Active — Scheduled bells are muted today.</div>
    <button type=""button"" class=""btn btn-emerald"" style=""padding:7px 10px; font-size:11.5px;"" onclick=""setMobileHoliday(false)"">▶ Resume Normal Bells</button>
  </div>

  <div id=""mobileShutdownBanner"" style=""display:none; background:#1e3a8a; border:1px solid #60a5fa; border-radius:12px; padding:10px 13px; margin-bottom:12px;"">
    <div id=""mobileShutdownText"" style=""font-size:12px; color:#dbeafe; font-weight:700; margin-bottom:7px;"">⚡ Scheduled PC Auto-Shutdown pending...</div>
    <button type=""button"" class=""btn btn-rose"" style=""padding:7px 10px; font-size:11.5px;"" onclick=""cancelShutdownFromMobile()"">✖ Cancel PC Shutdown Today</button>
  </div>

  <!-- TOP DOCK: MASTER VOLUME & REMOTE MEDIA CONTROLS (ALWAYS FIRST ON BOTH PC & MOBILE) -->
  <div class=""card master-dock"">
    <div class=""master-dock-grid"">
      <!-- Left Zone: Master Volume Slider & Quick Presets -->
      <div class=""master-vol-zone"">
        <div style=""display:flex; align-items:center; justify-content:space-between; gap:8px;"">
          <span style=""color:#38bdf8; font-size:14.5px; font-weight:800;"">🔊 Master Volume Control</span>
          <span id=""volBadge"" class=""badge"" style=""background:#0369a1; color:white; font-size:12px; font-weight:bold; margin-top:0;"">90%</span>
        </div>
        <div style=""display:flex; align-items:center; gap:10px;"">
          <span style=""font-size:17px;"">🔈</span>
          <input type=""range"" id=""volSlider"" min=""0"" max=""100"" value=""90"" 
                 style=""flex:1; height:8px; accent-color:#38bdf8; cursor:pointer;""
                 oninput=""onVolumeInput(this.value)"" onchange=""onVolumeChange(this.value)"">
          <span style=""font-size:17px;"">🔊</span>
        </div>
        <div style=""display:grid; grid-template-columns: repeat(4, 1fr); gap:6px;"">
          <button type=""button"" class=""btn btn-slate"" style=""padding:6px 4px; font-size:11.5px; border-radius:8px; margin:0;"" onclick=""setVolPreset(25)"">25%</button>
          <button type=""button"" class=""btn btn-slate"" style=""padding:6px 4px; font-size:11.5px; border-radius:8px; margin:0;"" onclick=""setVolPreset(50)"">50%</button>
          <button type=""button"" class=""btn btn-slate"" style=""padding:6px 4px; font-size:11.5px; border-radius:8px; margin:0;"" onclick=""setVolPreset(75)"">75%</button>
          <button type=""button"" class=""btn btn-slate"" style=""padding:6px 4px; font-size:11.5px; border-radius:8px; margin:0;"" onclick=""setVolPreset(100)"">100%</button>
        </div>
      </div>

      <!-- Right Zone: Remote Playback Transport, Repeat Mode & Quick Maintenance -->
      <div class=""master-media-zone"">
        <div style=""display:flex; justify-content:space-between; align-items:center; gap:8px; flex-wrap:wrap;"">
          <strong style=""font-size:12.5px; color:#34d399;"">🎛 Remote Media &amp; Repeat Mode</strong>
          <div style=""display:flex; align-items:center; gap:5px; flex-wrap:wrap;"">
            <span id=""repeatModeBadge"" class=""badge"" style=""background:#475569; color:white; font-size:10px; margin-top:0;"">Play Once</span>
            <button type=""button"" id=""btnRepOnce"" class=""btn btn-sky"" style=""width:auto; padding:5px 8px; font-size:10.5px; border-radius:7px; margin:0;"" onclick=""setRepeatMode('once')"">1️⃣ Once</button>
            <button type=""button"" id=""btnRepOne"" class=""btn btn-slate"" style=""width:auto; padding:5px 8px; font-size:10.5px; border-radius:7px; margin:0;"" onclick=""setRepeatMode('loop_one')"">🔂 Loop 1</button>
            <button type=""button"" id=""btnRepAll"" class=""btn btn-slate"" style=""width:auto; padding:5px 8px; font-size:10.5px; border-radius:7px; margin:0;"" onclick=""setRepeatMode('loop_all')"">🔁 Loop All</button>
          </div>
        </div>

        <div class=""media-transport-grid"">
          <button class=""btn btn-slate"" style=""padding:8px 4px; font-size:11.5px; margin:0;"" onclick=""sendAction('prev_track')"">⏮ Prev</button>
          <button class=""btn btn-slate"" style=""padding:8px 4px; font-size:11.5px; margin:0;"" onclick=""sendAction('pause')"">⏸ Pause</button>
          <button class=""btn btn-emerald"" style=""padding:8px 4px; font-size:11.5px; margin:0;"" onclick=""sendAction('resume')"">▶ Resume</button>
          <button class=""btn btn-slate"" style=""padding:8px 4px; font-size:11.5px; margin:0;"" onclick=""sendAction('next_track')"">⏭ Next</button>
          <button class=""btn btn-amber"" style=""padding:8px 4px; font-size:11.5px; margin:0;"" onclick=""sendAction('replay')"">🔄 Replay</button>
          <button class=""btn btn-rose"" style=""padding:8px 4px; font-size:11.5px; margin:0;"" onclick=""sendAction('stop')"">⏹ Stop All</button>
        </div>

        <div class=""media-util-grid"">
          <button class=""btn btn-sky"" style=""font-size:11px; padding:7px 8px; margin:0;"" onclick=""sendAction('fix_screen')"">🖥️ Fix PC Screen <span style=""opacity:0.85; font-weight:normal;"">(Focus / Close Popups)</span></button>
          <button class=""btn btn-slate"" style=""font-size:11px; padding:7px 8px; margin:0;"" onclick=""sendAction('clear_storage')"">🧹 Clean Storage <span style=""opacity:0.85; font-weight:normal;"">(Free Disk &amp; RAM)</span></button>
        </div>
      </div>
    </div>
  </div>

  <div class=""console-grid"">
    <!-- COLUMN 1 (LEFT ON PC): PA MICROPHONES (WIRELESS PHONE/PC MIC + SERVER HARDWARE MIC) -->
    <div class=""console-col"">

  <!-- 1. REAL-TIME LIVE WIRELESS PA MICROPHONE + RECORD & SEND BACKUP -->
  <div class=""card"" style=""border: 2px solid #0284c7; background: linear-gradient(180deg, #1e293b 0%, #0f172a 100%);"">
    <h2>
      <span style=""color:#38bdf8;"">🎙️ Live Wireless PA Microphone</span>
      <span class=""badge"" id=""micBadge"" style=""background:#0369a1; color:white; font-size:10.5px; margin-top:0;"">AMP Ready</span>
    </h2>
    <p style=""margin-bottom:8px;"">Stream your voice <b>LIVE in real time</b> to the school PA speakers &amp; amplifier:</p>

    <!-- Busy / Single-Speaker Lock Banner (shown if another phone is currently LIVE on PA) -->
    <div id=""liveMicBusyBanner"" style=""display:none; background:#7c2d12; border:1.5px solid #fb923c; border-radius:10px; padding:9px 11px; margin-bottom:10px;"">
      <div style=""font-size:11.5px; color:#ffedd5; font-weight:700; margin-bottom:6px;"">🔴 Live PA Mic is currently ON AIR from another device.</div>
      <button type=""button"" class=""btn btn-amber"" style=""padding:7px 10px; font-size:11.5px; margin:0;"" onclick=""takeOverLiveMic()"">⚡ Take Over Live PA Mic</button>
    </div>

    <!-- Primary Real-Time Hold-to-Talk Button -->
    <button id=""btnPtt"" class=""btn ptt-btn"" oncontextmenu=""return false;"">
      <span id=""pttTitle"">🎙️ HOLD TO TALK LIVE</span>
      <small id=""pttSub"" style=""font-size:11px; font-weight:normal; opacity:0.92; margin-top:2px;"">Real-time wireless PA mic • Hold to speak live, release to mute</small>
    </button>

    <!-- Tap-to-Lock Hands-Free Live Toggle & Attention Chime -->
    <div class=""grid-2"">
      <button id=""btnToggleMic"" class=""btn btn-emerald"" onclick=""onToggleMicButtonClick()"">🔴 GO LIVE (Hands-Free)</button>
      <button class=""btn btn-amber"" onclick=""sendAction('bell_single')"">🔔 Play Chime</button>
    </div>

    <!-- Real-Time Voice Level Meter (VU Bar) -->
    <div style=""margin-top:8px; background:#020617; border:1px solid #334155; border-radius:8px; padding:6px 9px;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; font-size:10.5px; color:#94a3b8; margin-bottom:4px;"">
        <span>🎚️ Live Voice Level</span>
        <span id=""micTimer"" style=""color:#38bdf8; font-weight:700;"">Ready</span>
      </div>
      <div style=""width:100%; height:7px; background:#1e293b; border-radius:999px; overflow:hidden;"">
        <div id=""liveVuFill"" style=""width:0%; height:100%; background:linear-gradient(90deg,#10b981,#f59e0b,#ef4444); transition:width 60ms linear;""></div>
      </div>
    </div>

    <!-- Stage Controls: Mic Gain, Latency Mode, Noise Gate, Chime -->
    <div style=""display:grid; grid-template-columns: 1fr 1fr; gap:8px; margin-top:8px;"">
      <div style=""background:#0f172a; border:1px solid #334155; border-radius:8px; padding:6px 8px;"">
        <div style=""display:flex; justify-content:space-between; font-size:10px; color:#94a3b8; font-weight:700; margin-bottom:3px;"">
          <span>MIC GAIN</span><span id=""liveGainLabel"" style=""color:#38bdf8;"">110%</span>
        </div>
        <input type=""range"" id=""liveMicGain"" min=""50"" max=""200"" value=""110"" oninput=""onLiveGainChange(this.value)"" style=""width:100%; accent-color:#38bdf8; cursor:pointer;"">
      </div>
      <div style=""background:#0f172a; border:1px solid #334155; border-radius:8px; padding:6px 8px;"">
        <div style=""font-size:10px; color:#94a3b8; font-weight:700; margin-bottom:3px;"">LATENCY MODE</div>
        <select id=""liveMicLatency"" onchange=""onLiveLatencyChange(this.value)"" style=""width:100%; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:6px; padding:4px 6px; font-size:11px;"">
          <option value=""fast"" selected>⚡ Fast Stage (~120ms)</option>
          <option value=""smooth"">📶 Smooth Wi-Fi (~240ms)</option>
        </select>
      </div>
    </div>

    <!-- Background Video / Music Behavior & Voice Trigger Sensitivity -->
    <div style=""display:grid; grid-template-columns: 1.45fr 1fr; gap:8px; margin-top:8px;"">
      <div style=""background:#0f172a; border:1px solid #334155; border-radius:8px; padding:6px 8px;"">
        <div style=""font-size:10px; color:#38bdf8; font-weight:700; margin-bottom:3px;"">🎬 VIDEO / MUSIC DURING MIC</div>
        <select id=""liveMicBgMode"" onchange=""onLiveBgOrSensChange()"" style=""width:100%; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:6px; padding:5px 6px; font-size:11px;"">
          <option value=""voice_duck"" selected>🗣️ Voice Auto-Duck (Only While Speaking)</option>
          <option value=""duck"">🔉 Always Lower Volume (18%)</option>
          <option value=""pause"">⏸ Pause Video &amp; Music</option>
          <option value=""keep"">▶ Keep Full Volume</option>
        </select>
      </div>
      <div style=""background:#0f172a; border:1px solid #334155; border-radius:8px; padding:6px 8px;"">
        <div style=""font-size:10px; color:#94a3b8; font-weight:700; margin-bottom:3px;"">VOICE TRIGGER</div>
        <select id=""liveMicSens"" onchange=""onLiveBgOrSensChange()"" style=""width:100%; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:6px; padding:5px 6px; font-size:11px;"">
          <option value=""low"">🔊 Low (Loud Hall)</option>
          <option value=""medium"" selected>🎙️ Medium (Normal)</option>
          <option value=""high"">👂 High (Soft Voice)</option>
        </select>
      </div>
    </div>
    <div id=""liveDuckPill"" style=""display:none; margin-top:6px; text-align:center; font-size:11px; font-weight:700; padding:4px 8px; border-radius:7px; background:#0f172a; border:1px solid #334155; color:#94a3b8;"">🎵 Silent — Music Full Volume</div>

    <div style=""display:flex; flex-wrap:wrap; gap:10px; margin: 8px 0 4px 0; font-size:11.5px; color:#cbd5e1;"">
      <label style=""display:flex; align-items:center; gap:6px; cursor:pointer;"">
        <input type=""checkbox"" id=""chkNoiseGate"" checked style=""width:15px; height:15px; accent-color:#10b981;"">
        <span>🔇 Anti-Feedback Noise Gate</span>
      </label>
      <label style=""display:flex; align-items:center; gap:6px; cursor:pointer;"">
        <input type=""checkbox"" id=""chkChime"" style=""width:15px; height:15px; accent-color:#0284c7;"">
        <span>🔔 Ding-Dong Chime Before Live</span>
      </label>
    </div>

    <!-- 1-Tap Switch to HTTPS for Real-Time Live Mic (Shown automatically when on HTTP) -->
    <div id=""httpsSwitchBanner"" style=""display:none; background:#0f172a; border:1px solid #059669; border-radius:10px; padding:10px 12px; margin-top:8px;"">
      <div style=""font-size:11.5px; color:#cbd5e1; line-height:1.4; margin-bottom:7px;"">
        💡 <b>Want Real-Time Live Wireless Mic?</b> Mobile browsers require HTTPS. Tap below once (if prompted, tap <i>Advanced &rarr; Proceed</i>):
      </div>
      <button type=""button"" class=""btn btn-emerald"" style=""font-size:12px; padding:8px 10px; width:100%;"" onclick=""switchToHttpsLiveMic()"">
        🔒 Switch to HTTPS (:8443) for Real-Time Live Mic
      </button>
    </div>

    <!-- Secondary Backup Option: Record & Send -->
    <div style=""margin-top:9px; padding-top:8px; border-top:1px dashed #334155;"">
      <div style=""font-size:10.5px; color:#94a3b8; font-weight:700; margin-bottom:5px;"">📼 Backup Mode (Weak Wi-Fi / Pre-Record &amp; Send):</div>
      <div class=""grid-2"" style=""margin-top:0;"">
        <button type=""button"" id=""btnRecordBackup"" class=""btn btn-slate"" style=""font-size:11px; padding:7px 6px; margin:0;"" onclick=""toggleBackupRecordAnnouncement()"">🎙️ Record &amp; Send</button>
        <button type=""button"" class=""btn btn-slate"" style=""font-size:11px; padding:7px 6px; margin:0;"" onclick=""document.getElementById('nativeMicInput').click()"">📁 Upload Voice File</button>
      </div>
    </div>

    <!-- Native OS Microphone Capture Input (Works 100% on HTTP & HTTPS) -->
    <input type=""file"" id=""nativeMicCaptureInput"" accept=""audio/*"" capture=""microphone"" class=""hidden-file-input"">
    <!-- Pre-recorded Audio File Upload Input -->
    <input type=""file"" id=""nativeMicInput"" accept=""audio/*"" class=""hidden-file-input"">
  </div>

  <!-- 1B. MAIN SERVER PC HARDWARE MIC / WIRELESS RECEIVER INPUT CONTROL -->
  <div class=""card"" style=""border: 1.5px solid #10b981; background: linear-gradient(180deg, #064e3b 0%, #0f172a 100%);"">
    <h2 style=""margin-bottom:6px;"">
      <span style=""color:#34d399;"">🎤 Server PC Mic / Wireless Receiver</span>
      <span class=""badge"" id=""pcMicBadge"" style=""background:#475569; color:white; font-size:10px; margin-top:0;"">⚪ OFF</span>
    </h2>
    <p style=""margin-bottom:8px; font-size:11.5px; color:#cbd5e1;"">
      Control a physical wireless microphone receiver or corded mic plugged directly into the <b>Bell System PC mic / USB port</b>:
    </p>

    <div style=""display:flex; gap:6px; align-items:center; margin-bottom:8px;"">
      <select id=""pcMicDeviceSelect"" onchange=""onPcMicOptionsChange()"" style=""flex:1; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:8px; padding:7px 9px; font-size:11.5px;"">
        <option value=""-1"">Default PC Microphone / Wireless Receiver</option>
      </select>
      <button type=""button"" onclick=""loadPcMicStatus(true)"" title=""Refresh plugged-in PC mic devices"" style=""background:#1e293b; color:#34d399; border:1px solid #34d399; border-radius:8px; padding:7px 10px; font-size:11px; font-weight:700; cursor:pointer; flex-shrink:0;"">🔄</button>
    </div>

    <button type=""button"" id=""btnPcMicToggle"" class=""btn btn-emerald"" style=""padding:11px 10px; font-size:13px; margin-bottom:8px;"" onclick=""togglePcMicOnOff()"">
      🎤 TURN ON SERVER PC MIC (LIVE)
    </button>

    <div style=""display:grid; grid-template-columns: 1fr 1fr; gap:8px; margin-bottom:8px;"">
      <div style=""background:#0f172a; border:1px solid #334155; border-radius:8px; padding:6px 8px;"">
        <div style=""display:flex; justify-content:space-between; font-size:10px; color:#94a3b8; font-weight:700; margin-bottom:3px;"">
          <span>PC MIC GAIN</span><span id=""pcMicGainLabel"" style=""color:#34d399;"">120%</span>
        </div>
        <input type=""range"" id=""pcMicGainSlider"" min=""0"" max=""250"" value=""120"" oninput=""onPcMicGainInput(this.value)"" onchange=""onPcMicOptionsChange()"" style=""width:100%; accent-color:#10b981; cursor:pointer;"">
      </div>
      <div style=""background:#0f172a; border:1px solid #334155; border-radius:8px; padding:6px 8px;"">
        <div style=""font-size:10px; color:#94a3b8; font-weight:700; margin-bottom:3px;"">DURING PC MIC</div>
        <select id=""pcMicBgMode"" onchange=""onPcMicOptionsChange()"" style=""width:100%; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:6px; padding:4px 6px; font-size:11px;"">
          <option value=""voice_duck"" selected>🗣️ Voice Auto-Duck (While Speaking)</option>
          <option value=""duck"">🔉 Always Lower Music (18%)</option>
          <option value=""pause"">⏸ Pause Video/Music</option>
          <option value=""keep"">▶ Keep Full Volume</option>
        </select>
      </div>
    </div>

    <div style=""display:grid; grid-template-columns: 1fr 1.2fr; gap:8px; margin-bottom:8px; align-items:center;"">
      <div style=""background:#0f172a; border:1px solid #334155; border-radius:8px; padding:5px 8px;"">
        <div style=""font-size:9.5px; color:#94a3b8; font-weight:700; margin-bottom:2px;"">VOICE TRIGGER</div>
        <select id=""pcMicSens"" onchange=""onPcMicOptionsChange()"" style=""width:100%; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:6px; padding:4px 6px; font-size:11px;"">
          <option value=""low"">🔊 Low (Loud Hall)</option>
          <option value=""medium"" selected>🎙️ Medium (Normal)</option>
          <option value=""high"">👂 High (Soft Voice)</option>
        </select>
      </div>
      <div id=""pcMicDuckPill"" style=""text-align:center; font-size:11px; font-weight:700; padding:8px 6px; border-radius:8px; background:#020617; border:1px solid #334155; color:#94a3b8;"">🎵 Music Full Volume</div>
    </div>

    <label style=""display:flex; align-items:center; gap:6px; font-size:11.5px; color:#cbd5e1; cursor:pointer;"">
      <input type=""checkbox"" id=""chkPcMicGate"" checked onchange=""onPcMicOptionsChange()"" style=""width:15px; height:15px; accent-color:#10b981;"">
      <span>🔇 Anti-Hiss Noise Gate (silences wireless receiver static when idle)</span>
    </label>
  </div>

    </div><!-- /COLUMN 1 (PA MICROPHONES) -->

    <!-- COLUMN 2 (CENTER ON PC): PROJECTOR DISPLAY SELECTOR, LIVE VIEWER, YOUTUBE & VIDEO/AUDIO -->
    <div class=""console-col"">

  <!-- PC-ONLY MULTI-DISPLAY / PROJECTOR SELECTOR CARD (Always visible on PC; hidden on Mobile Phones) -->
  <div id=""pcMultiDisplayPanel"" class=""card"" style=""display:none; border: 1.5px solid #38bdf8; background: linear-gradient(180deg, #0c2340 0%, #0f172a 100%);"">
    <h2 style=""margin-bottom:6px;"">
      <span style=""color:#38bdf8;"">🖥️ PC Projector / Multi-Display Output</span>
      <button type=""button"" onclick=""detectPcDisplays()"" style=""background:#1e293b; color:#38bdf8; border:1px solid #38bdf8; border-radius:7px; padding:4px 9px; font-size:10.5px; font-weight:700; cursor:pointer;"">🔍 Detect Displays</button>
    </h2>
    <p style=""margin-bottom:8px; font-size:11px; color:#cbd5e1;"">
      Select which PC monitor / projector shows synced <b>Videos, YouTube, Slides &amp; Stage Standby</b> fullscreen:
    </p>
    <select id=""pcDisplaySelect"" style=""width:100%; padding:8px 10px; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:8px; font-size:12px; margin-bottom:8px;"">
      <option value=""current"">🖥️ Display 1 — Current Screen (Fullscreen Here)</option>
      <option value=""right"" selected>🖥️ Display 2 — Extended Screen (Right / Projector)</option>
      <option value=""left"">🖥️ Display 2 — Extended Screen (Left Side)</option>
    </select>
    <div class=""grid-2"" style=""margin-top:0; margin-bottom:7px;"">
      <button type=""button"" class=""btn btn-sky"" style=""padding:8px 6px; font-size:11.5px; margin:0;"" onclick=""openFullscreenOnSelectedDisplay()"">⛶ Fullscreen on Display</button>
      <button type=""button"" class=""btn btn-slate"" style=""padding:8px 6px; font-size:11.5px; margin:0;"" onclick=""openDedicatedDisplayWindow()"">📺 Open Projector Window</button>
    </div>
    <button type=""button"" class=""btn btn-emerald"" style=""padding:8px 8px; font-size:11.5px; margin:0;"" onclick=""downloadDisplayLauncher()"">⬇️ Download True Fullscreen Launcher (.bat) for Selected Display</button>
    <div id=""pcDisplayHint"" style=""font-size:10px; color:#94a3b8; margin-top:6px; line-height:1.35;"">
      💡 Select your projector display above, then click <b>Open Projector Window</b> or download the 1-click <b>.bat Launcher</b> for instant borderless fullscreen!
    </div>
  </div>

  <!-- 4B. TWO-WAY SYNCED LIVE SCREEN VIEWER (PC <-> PHONE / TEACHER PC) -->
  <div id=""liveSyncCard"" class=""card"" style=""border: 1.5px solid #10b981; background: linear-gradient(180deg, #064e3b 0%, #0f172a 100%); display:none;"">
    <h2 style=""margin-bottom:6px;"">
      <span style=""color:#34d399;"">👁️ Live Synced Screen Viewer</span>
      <span id=""syncStatusBadge"" class=""badge"" style=""background:#059669; color:white; font-size:10px; margin-top:0;"">● SYNCED</span>
    </h2>
    <div style=""display:flex; justify-content:space-between; align-items:center; gap:8px; margin-bottom:8px;"">
      <div id=""syncMediaTitle"" style=""font-size:12px; color:#e2e8f0; font-weight:600; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; flex:1;"">Waiting for video...</div>
      <button type=""button"" id=""btnToggleLivePreview"" onclick=""toggleLivePreviewEnabled()"" style=""background:#0f172a; color:#38bdf8; border:1px solid #38bdf8; border-radius:8px; padding:4px 10px; font-size:11px; font-weight:700; cursor:pointer; flex-shrink:0;"">👁️ Hide Video</button>
    </div>

    <div id=""syncVideoStage"" style=""position:relative; width:100%; aspect-ratio:16/9; background:#020617; border-radius:10px; overflow:hidden; border:1px solid #334155; margin-bottom:8px;"">
      <div id=""syncYtWrap"" style=""position:absolute; inset:0; display:none;"">
        <div id=""syncYtPlayer"" style=""width:100%; height:100%;""></div>
      </div>
      <video id=""syncHtmlVideo"" playsinline webkit-playsinline muted style=""position:absolute; inset:0; width:100%; height:100%; object-fit:contain; background:#000; display:none;""></video>
      <button type=""button"" onclick=""onSyncFullscreenButtonClick()"" title=""Fullscreen Preview"" style=""position:absolute; right:8px; bottom:8px; z-index:6; background:rgba(15,23,42,0.82); color:#f8fafc; border:1px solid rgba(56,189,248,0.55); border-radius:8px; padding:5px 9px; font-size:12px; font-weight:700; cursor:pointer;"">⛶</button>
      <div id=""syncTapOverlay"" onclick=""unlockMobileSyncPlayback()"" style=""position:absolute; inset:0; background:rgba(2,6,23,0.68); display:none; align-items:center; justify-content:center; flex-direction:column; cursor:pointer; z-index:5; text-align:center; padding:12px;"">
        <div style=""background:#10b981; color:#fff; padding:10px 18px; border-radius:10px; font-size:13px; font-weight:800; box-shadow:0 4px 14px rgba(0,0,0,0.6);"">▶ Tap to Start Synced Preview</div>
        <div style=""font-size:10.5px; color:#cbd5e1; margin-top:6px;"">Synced with School Screen • Muted by default to avoid PA echo</div>
      </div>
    </div>

    <!-- Synced Timeline Scrubber (Seeks BOTH School PC & Viewer) -->
    <div style=""margin-bottom:8px;"">
      <div style=""display:flex; justify-content:space-between; font-size:11px; color:#94a3b8; margin-bottom:4px; font-family:monospace;"">
        <span id=""syncCurTime"">00:00</span>
        <span style=""color:#34d399; font-family:sans-serif; font-weight:600;"">↔ Two-Way Synced Timeline</span>
        <span id=""syncDurTime"">00:00</span>
      </div>
      <input type=""range"" id=""syncSeekSlider"" min=""0"" max=""100"" step=""0.5"" value=""0""
             style=""width:100%; height:8px; accent-color:#10b981; cursor:pointer;""
             oninput=""onSyncSeekInput(this.value)"" onchange=""onSyncSeekCommit(this.value)"">
    </div>

    <!-- Quick Sync Controls -->
    <div style=""display:grid; grid-template-columns: repeat(4, 1fr); gap:6px; margin-bottom:7px;"">
      <button type=""button"" class=""btn btn-slate"" style=""padding:7px 4px; font-size:11.5px; margin:0;"" onclick=""syncSkipSeconds(-10)"">⏪ -10s</button>
      <button type=""button"" id=""btnSyncPlayPause"" class=""btn btn-emerald"" style=""padding:7px 4px; font-size:11.5px; margin:0;"" onclick=""syncTogglePlayPause()"">⏸ Pause</button>
      <button type=""button"" class=""btn btn-slate"" style=""padding:7px 4px; font-size:11.5px; margin:0;"" onclick=""syncSkipSeconds(10)"">⏩ +10s</button>
      <button type=""button"" class=""btn btn-sky"" style=""padding:7px 4px; font-size:11.5px; margin:0;"" onclick=""forceResyncNow()"">🔄 Sync</button>
    </div>

    <div style=""display:grid; grid-template-columns: 1.2fr 1fr 1fr; gap:6px; margin-bottom:2px;"">
      <button type=""button"" id=""btnSyncMute"" class=""btn btn-slate"" style=""padding:7px 6px; font-size:11px; margin:0;"" onclick=""toggleSyncPhoneAudio()"">🔇 Audio: MUTED</button>
      <button type=""button"" id=""btnSyncCc"" class=""btn btn-slate"" style=""padding:7px 6px; font-size:11px; margin:0;"" onclick=""toggleYouTubeCaptions()"">💬 CC: OFF</button>
      <button type=""button"" id=""btnSyncFullscreen"" class=""btn btn-emerald"" style=""padding:7px 6px; font-size:11px; margin:0;"" onclick=""onSyncFullscreenButtonClick()"">⛶ Fullscreen</button>
    </div>
  </div>

  <!-- 4. SHARE YOUTUBE VIDEO -->
  <div class=""card"" style=""border: 1px solid #e11d48; background: linear-gradient(180deg, #1e1b4b 0%, #0f172a 100%);"">
    <h2>
      <span style=""color:#fb7185;"">📺 Share YouTube Video / Playlist</span>
    </h2>
    <p style=""margin-bottom:8px;"">Paste any YouTube <b>video or playlist link</b> to play fullscreen, auto-import all playlist videos, or build a queue:</p>
    <input type=""text"" id=""ytUrl"" placeholder=""Paste video or playlist link (youtu.be/... or playlist?list=...)"" 
           style=""width:100%; box-sizing:border-box; padding:10px 12px; background:#020617; border:1px solid #475569; border-radius:10px; color:white; font-size:13px; margin-bottom:8px;"">
    <div style=""display:grid; grid-template-columns: 1fr 1fr; gap:8px; margin-bottom:7px;"">
      <button class=""btn btn-rose"" style=""padding:10px 8px; font-size:12.5px;"" onclick=""broadcastYouTube(false)"">▶ Play Fullscreen</button>
      <button class=""btn btn-emerald"" style=""padding:10px 8px; font-size:12.5px;"" onclick=""addYouTubeToQueue()"">➕ Add to Queue</button>
    </div>
    <div class=""grid-2"" style=""margin-top:0; margin-bottom:0;"">
      <button class=""btn btn-slate"" style=""padding:8px 8px; font-size:11px; margin:0;"" onclick=""broadcastYouTube(true)"">🖥️ Open in PC Browser</button>
      <button type=""button"" id=""btnYtCaptionsToggle"" class=""btn btn-slate"" style=""padding:8px 8px; font-size:11px; margin:0;"" onclick=""toggleYouTubeCaptions()"">💬 Subtitles (CC): OFF</button>
    </div>

    <!-- YouTube Continuous Queue (Play All) -->
    <div style=""margin-top:11px; padding-top:9px; border-top:1px dashed #334155;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; gap:6px; margin-bottom:7px; flex-wrap:wrap;"">
        <strong style=""font-size:12px; color:#fb7185;"">📋 YouTube Queue (Continue Play All):</strong>
        <div style=""display:flex; gap:6px;"">
          <button type=""button"" onclick=""playAllYouTubeQueue()"" style=""background:#059669; color:#fff; border:none; border-radius:6px; padding:4px 10px; font-size:10.5px; font-weight:700; cursor:pointer;"">🔁 Play All Queue</button>
          <button type=""button"" onclick=""clearYouTubeQueue()"" style=""background:#334155; color:#cbd5e1; border:none; border-radius:6px; padding:4px 8px; font-size:10.5px; cursor:pointer;"">🗑️ Clear</button>
        </div>
      </div>
      <div id=""ytQueueContainer"" class=""scroll-list"" style=""display:flex; flex-direction:column; gap:6px;"">
        <div style=""font-size:11px; color:#64748b; text-align:center; padding:6px 0;"">Queue empty. Paste links and tap ➕ Add to Queue to play multiple YouTube videos continuously.</div>
      </div>
    </div>
  </div>

  <!-- 3. SHARE VIDEO & AUDIO -->
  <div class=""card"">
    <h2>🎥 Share Video or Song to Screen</h2>
    <p style=""margin-bottom:6px;"">Select any video or song from your phone or PC to broadcast on the school screen and sound system:</p>
    <div class=""file-input-wrapper"">
      <input type=""file"" id=""mediaFile"" class=""hidden-file-input"" accept=""video/*,audio/*"">
      <button type=""button"" class=""file-btn"" id=""btnChooseMedia"" onclick=""document.getElementById('mediaFile').click()"">
        📁 Choose Video or Song File
      </button>
      <div id=""fileChosen"" class=""file-chosen"">No file selected yet</div>
    </div>
    <div class=""progress-bar"" id=""pBar""><div class=""progress-fill"" id=""pFill""></div></div>
    <button class=""btn btn-sky"" id=""btnUpload"" onclick=""uploadMedia()"" style=""margin-top:4px;"">▶ Upload &amp; Broadcast to Screen &amp; PA</button>

    <!-- Saved Media List on PC -->
    <div style=""margin-top:12px; padding-top:10px; border-top:1px dashed #334155;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; gap:6px; margin-bottom:7px; flex-wrap:wrap;"">
        <strong style=""font-size:12px; color:#38bdf8;"">📂 Saved on PC (24h Replay List):</strong>
        <div style=""display:flex; gap:6px;"">
          <button type=""button"" onclick=""playAllSavedMedia()"" style=""background:#059669; color:#fff; border:none; border-radius:6px; padding:4px 10px; font-size:10.5px; font-weight:700; cursor:pointer;"">🔁 Play All</button>
          <button type=""button"" onclick=""loadSavedMedia()"" style=""background:#1e293b; color:#94a3b8; border:1px solid #475569; border-radius:6px; padding:3px 8px; font-size:10.5px; cursor:pointer;"">🔄 Refresh</button>
        </div>
      </div>
      <div id=""savedMediaContainer"" class=""scroll-list"" style=""display:flex; flex-direction:column; gap:6px;"">
        <div style=""font-size:11px; color:#64748b; text-align:center; padding:8px 0;"">Loading saved media...</div>
      </div>
    </div>

    <p style=""font-size:10.5px; color:#64748b; margin-top:8px; line-height:1.35;"">
      💡 Files stay saved for <b>24 hours</b> for instant replay without re-uploading. Delete anytime with 🗑️.
    </p>
  </div>

    </div><!-- /COLUMN 2 (LIVE VIEWER & MEDIA) -->

    <!-- COLUMN 3 (RIGHT ON PC): SCHOOL BELLS, SAFETY MODES & STAGE STANDBY -->
    <div class=""console-col console-col-ops"">

  <!-- 2. QUICK BELL CONTROLS & SCHOOL MODE SWITCHER -->
  <div class=""card"">
    <h2>🔔 Ring School Bell Remotely</h2>
    <p style=""margin-bottom:6px;"">Trigger the physical bell or chime over the school speakers:</p>
    <div class=""grid-2"">
      <button class=""btn btn-amber"" onclick=""sendAction('bell_single')"">🔔 Ring Once<br><small style=""font-size:10px; font-weight:normal;"">Period / Warning</small></button>
      <button class=""btn btn-amber"" onclick=""sendAction('bell_double')"">🔔🔔 Ring Twice<br><small style=""font-size:10px; font-weight:normal;"">Assembly / Interval</small></button>
    </div>

    <div style=""margin-top:12px; padding-top:10px; border-top:1px dashed #334155;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; margin-bottom:6px;"">
        <strong style=""font-size:12px; color:#38bdf8;"">🏫 School Timetable Mode:</strong>
        <span id=""modeBadge"" class=""badge"" style=""background:#0284c7; color:white; font-size:10px; margin-top:0;"">Standard School</span>
      </div>
      <div class=""grid-2"">
        <button id=""btnModeStd"" class=""btn btn-sky"" style=""font-size:11.5px; padding:9px 6px;"" onclick=""switchMobileMode('mode_standard')"">🏫 Standard School<br><small style=""font-size:9.5px; font-weight:normal;"">7:30 AM - 1:30 PM</small></button>
        <button id=""btnModePre"" class=""btn btn-slate"" style=""font-size:11.5px; padding:9px 6px;"" onclick=""switchMobileMode('mode_preschool')"">🧒 Pre-School<br><small style=""font-size:9.5px; font-weight:normal;"">7:00 AM - 11:40 AM</small></button>
      </div>
    </div>

    <div style=""margin-top:12px; padding-top:10px; border-top:1px dashed #334155;"">
      <div class=""grid-2"" style=""margin-top:0;"">
        <button id=""btnMobileHoliday"" class=""btn btn-slate"" style=""font-size:11px; padding:9px 6px;"" onclick=""toggleMobileHoliday()"">🌴 Holiday Pause: OFF<br><small style=""font-size:9.5px; font-weight:normal;"">Mute Today's Bells</small></button>
        <button id=""btnMobileEmergency"" class=""btn btn-rose"" style=""font-size:11px; padding:9px 6px; background:#b91c1c;"" onclick=""triggerEmergencyFromMobile()"">🚨 Emergency Alert<br><small style=""font-size:9.5px; font-weight:normal;"">Fire / Evacuation Siren</small></button>
      </div>
    </div>
  </div>

  <!-- 4D. LIVE PRESENTATION SLIDES & WIRELESS CLICKER (PDF / POWERPOINT .PPTX / SLIDE IMAGES) -->
  <div class=""card"" style=""border: 1.5px solid #06b6d4; background: linear-gradient(180deg, #083344 0%, #0f172a 100%);"">
    <h2 style=""margin-bottom:6px;"">
      <span style=""color:#22d3ee;"">📊 Live Presentation Slides</span>
      <span id=""presStatusBadge"" class=""badge"" style=""background:#475569; color:white; font-size:10px; margin-top:0;"">⚪ Ready</span>
    </h2>
    <p style=""margin-bottom:8px; font-size:11px; color:#cbd5e1;"">
      Present <b>PDF</b>, <b>PowerPoint (.pptx)</b>, or <b>Slide Images</b> live on Main PC &amp; Projector Display 2 with wireless clicker controls:
    </p>

    <!-- Live Wireless Clicker Panel (Visible while a Presentation is Active) -->
    <div id=""presLivePanel"" style=""display:none; background:rgba(2,6,23,0.78); border:1px solid #0891b2; border-radius:10px; padding:9px; margin-bottom:9px;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; gap:6px; margin-bottom:6px;"">
        <div id=""presActiveTitle"" style=""font-size:12px; font-weight:700; color:#e2e8f0; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; flex:1;"">Presentation</div>
        <span id=""presSlideCounter"" style=""font-size:11px; font-weight:800; color:#22d3ee; background:#0f172a; border:1px solid #0891b2; padding:2px 8px; border-radius:999px; flex-shrink:0;"">Slide 1 / 1</span>
      </div>

      <!-- Current Slide Preview (Swipe Left/Right on Phone!) -->
      <div id=""presPreviewStage"" style=""position:relative; width:100%; aspect-ratio:16/9; max-height:190px; background:#000; border-radius:8px; overflow:hidden; border:1px solid #334155; margin-bottom:8px; display:flex; align-items:center; justify-content:center; touch-action:pan-y;"">
        <img id=""presCurImg"" alt=""Current Slide"" style=""width:100%; height:100%; object-fit:contain; display:none;"">
        <canvas id=""presCurCanvas"" style=""max-width:100%; max-height:100%; display:none;""></canvas>
        <div id=""presCurFallback"" style=""font-size:12px; color:#94a3b8; text-align:center; padding:8px; display:none;"">📄 PDF Slide Active on Screen</div>
        <div id=""presBlackoutBadge"" style=""position:absolute; inset:0; background:rgba(0,0,0,0.88); color:#f8fafc; font-size:13px; font-weight:800; display:none; align-items:center; justify-content:center;"">⬛ AUDIENCE SCREEN BLACKED OUT</div>
      </div>

      <!-- Big Tactile Wireless Clicker Buttons -->
      <div class=""grid-2"" style=""margin-top:0; margin-bottom:7px;"">
        <button type=""button"" class=""btn btn-slate"" style=""padding:12px 8px; font-size:13.5px; margin:0;"" onclick=""presAction('prev')"">◀ PREV SLIDE</button>
        <button type=""button"" class=""btn btn-sky"" style=""padding:12px 8px; font-size:13.5px; margin:0;"" onclick=""presAction('next')"">NEXT SLIDE ▶</button>
      </div>

      <!-- Blackout, Auto-Play & Stop Controls -->
      <div style=""display:grid; grid-template-columns: 1fr 1fr 1fr; gap:6px; margin-bottom:7px;"">
        <button type=""button"" id=""btnPresBlackout"" class=""btn btn-slate"" style=""padding:7px 4px; font-size:10.5px; margin:0;"" onclick=""presAction('blackout')"">⬛ Blackout</button>
        <button type=""button"" id=""btnPresAuto"" class=""btn btn-slate"" style=""padding:7px 4px; font-size:10.5px; margin:0;"" onclick=""presToggleAutoPlay()"">▶ Auto-Play</button>
        <button type=""button"" class=""btn btn-rose"" style=""padding:7px 4px; font-size:10.5px; margin:0;"" onclick=""presAction('stop')"">⏹ End Show</button>
      </div>

      <!-- Auto-Play Speed & Jump to Slide Strip -->
      <div style=""display:flex; align-items:center; gap:6px; margin-bottom:6px; font-size:10.5px; color:#94a3b8;"">
        <span style=""flex-shrink:0;"">⏱ Auto-Play:</span>
        <select id=""presAutoSec"" onchange=""presUpdateAutoSec()"" style=""background:#0f172a; color:#f8fafc; border:1px solid #475569; border-radius:6px; padding:3px 6px; font-size:10.5px;"">
          <option value=""5"">5s</option>
          <option value=""8"" selected>8s</option>
          <option value=""12"">12s</option>
          <option value=""20"">20s</option>
          <option value=""30"">30s</option>
        </select>
        <span style=""margin-left:auto; font-size:10px; color:#64748b;"">Keys: ← → B</span>
      </div>

      <div id=""presJumpStrip"" style=""display:flex; gap:4px; overflow-x:auto; padding-bottom:3px;""></div>
    </div>

    <!-- Upload PDF / PowerPoint / Multiple Slide Images -->
    <input type=""text"" id=""presNameInput"" placeholder=""Optional title (e.g. Science Day Slides)"" style=""width:100%; box-sizing:border-box; padding:7px 9px; background:#020617; border:1px solid #475569; border-radius:8px; color:#fff; font-size:11.5px; margin-bottom:6px;"">
    <div style=""display:flex; gap:6px; align-items:center; margin-bottom:5px;"">
      <input type=""file"" id=""presFileInput"" class=""hidden-file-input"" multiple accept="".pdf,.pptx,.ppt,application/pdf,application/vnd.openxmlformats-officedocument.presentationml.presentation,application/vnd.ms-powerpoint,image/*"">
      <button type=""button"" class=""file-btn"" style=""flex:1; padding:8px 8px; font-size:11px; margin:0;"" onclick=""document.getElementById('presFileInput').click()"">
        📁 Choose PDF / PPTX / Slide Images
      </button>
      <button type=""button"" id=""btnPresUpload"" class=""btn btn-emerald"" style=""width:auto; padding:8px 12px; font-size:11px; margin:0;"" onclick=""uploadPresentationDeck()"">⬆ Present</button>
    </div>
    <div id=""presFileChosen"" style=""font-size:10px; color:#94a3b8; margin-bottom:5px; text-align:center;"">Supports .pdf, .pptx/.ppt (auto-converted), or multi-select JPG/PNG slides</div>
    <div class=""progress-bar"" id=""presBar""><div class=""progress-fill"" id=""presFill""></div></div>

    <label style=""display:flex; align-items:center; gap:7px; font-size:11px; color:#e2e8f0; cursor:pointer; margin:6px 0 8px 0;"">
      <input type=""checkbox"" id=""chkPresMainPc"" checked onchange=""presToggleMainPc()"" style=""width:15px; height:15px; accent-color:#06b6d4;"">
      <span>🖥️ Also show slides fullscreen on <b>Main Bell System PC</b></span>
    </label>

    <!-- Saved Presentations List -->
    <div style=""padding-top:7px; border-top:1px dashed #334155;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; margin-bottom:5px;"">
        <strong style=""font-size:11px; color:#22d3ee;"">🗂️ Saved Presentations:</strong>
        <button type=""button"" onclick=""loadPresentationStatus()"" style=""background:#1e293b; color:#94a3b8; border:1px solid #475569; border-radius:6px; padding:2px 7px; font-size:10px; cursor:pointer;"">🔄 Refresh</button>
      </div>
      <div id=""presDecksContainer"" class=""scroll-list"" style=""display:flex; flex-direction:column; gap:5px; max-height:150px;"">
        <div style=""font-size:11px; color:#64748b; text-align:center; padding:5px 0;"">No presentations uploaded yet.</div>
      </div>
    </div>
  </div>

  <!-- 4C. STAGE / PROJECTOR IDLE STANDBY SCREEN (FOR SCHOOL FUNCTIONS & AUDITORIUM DISPLAY 2) -->
  <div class=""card"" style=""border: 1.5px solid #8b5cf6; background: linear-gradient(180deg, #1e1b4b 0%, #0f172a 100%);"">
    <h2 style=""margin-bottom:6px;"">
      <span style=""color:#c4b5fd;"">🎭 Stage / Projector Standby</span>
      <span id=""standbyModeBadge"" class=""badge"" style=""background:#475569; color:white; font-size:10px; margin-top:0;"">📺 Default</span>
    </h2>
    <p style=""margin-bottom:8px; font-size:11px; color:#cbd5e1;"">
      Shown on audience projector (Display 2 / <code>.bat</code>) automatically when no video is playing:
    </p>

    <!-- Live Miniature Audience Preview -->
    <div id=""standbyPreviewStage"" style=""position:relative; width:100%; aspect-ratio:16/9; max-height:190px; background:#000; border-radius:10px; overflow:hidden; border:1px solid #4c1d95; margin-bottom:8px; display:flex; align-items:center; justify-content:center;"">
      <img id=""standbyPreviewImg"" alt="""" style=""position:absolute; inset:0; width:100%; height:100%; object-fit:cover; display:none;"">
      <video id=""standbyPreviewVid"" autoplay loop muted playsinline style=""position:absolute; inset:0; width:100%; height:100%; object-fit:cover; display:none;""></video>
      <div id=""standbyPreviewEmpty"" style=""font-size:12px; color:#94a3b8; text-align:center; padding:10px; z-index:2;"">📺 Default Standby Screen</div>
      <div id=""standbyPreviewOverlay"" style=""position:absolute; left:0; right:0; bottom:0; padding:8px 10px; background:linear-gradient(to top, rgba(2,6,23,0.9), rgba(2,6,23,0)); text-align:center; display:none; z-index:3;"">
        <div id=""standbyPreviewTitle"" style=""font-size:12.5px; font-weight:800; color:#fff;""></div>
        <div id=""standbyPreviewSub"" style=""font-size:10px; color:#38bdf8; margin-top:2px;""></div>
      </div>
    </div>

    <!-- 5 Quick Stage Modes -->
    <div style=""display:grid; grid-template-columns: repeat(5, 1fr); gap:4px; margin-bottom:8px;"">
      <button type=""button"" id=""btnSbImg"" class=""btn btn-slate"" style=""padding:6px 2px; font-size:10px; margin:0;"" onclick=""setStandbyMode('image')"">🖼️ Image</button>
      <button type=""button"" id=""btnSbVid"" class=""btn btn-slate"" style=""padding:6px 2px; font-size:10px; margin:0;"" onclick=""setStandbyMode('video')"">🎞️ Video</button>
      <button type=""button"" id=""btnSbSlide"" class=""btn btn-slate"" style=""padding:6px 2px; font-size:10px; margin:0;"" onclick=""setStandbyMode('slideshow')"">🎞️ Slides</button>
      <button type=""button"" id=""btnSbBlack"" class=""btn btn-slate"" style=""padding:6px 2px; font-size:10px; margin:0;"" onclick=""setStandbyMode('black')"">⬛ Black</button>
      <button type=""button"" id=""btnSbDef"" class=""btn btn-sky"" style=""padding:6px 2px; font-size:10px; margin:0;"" onclick=""setStandbyMode('default')"">📺 Default</button>
    </div>

    <!-- Upload Standby Image or Short Loop Video -->
    <div style=""display:flex; gap:6px; align-items:center; margin-bottom:6px;"">
      <input type=""file"" id=""standbyFileInput"" class=""hidden-file-input"" accept=""image/*,video/mp4,video/webm,video/quicktime"">
      <button type=""button"" class=""file-btn"" style=""flex:1; padding:8px 8px; font-size:11px; margin:0;"" onclick=""document.getElementById('standbyFileInput').click()"">
        📁 Choose Image / Loop Video
      </button>
      <button type=""button"" id=""btnStandbyUpload"" class=""btn btn-emerald"" style=""width:auto; padding:8px 12px; font-size:11px; margin:0;"" onclick=""uploadStandbyMedia()"">⬆ Upload</button>
    </div>
    <div id=""standbyFileChosen"" style=""font-size:10px; color:#94a3b8; margin-bottom:6px; text-align:center;"">JPG, PNG, WEBP banners &amp; short MP4/WEBM loop videos</div>
    <div class=""progress-bar"" id=""sbBar""><div class=""progress-fill"" id=""sbFill""></div></div>

    <!-- Collapsible Fit, Slideshow, Overlay & Main PC Options (Keeps PC Dashboard Clean & Compact) -->
    <details class=""compact-fold"">
      <summary><span>⚙️ Fit, Slideshow &amp; Event Title Overlay</span><span style=""color:#94a3b8; font-size:10px;"">▾ Expand</span></summary>
      <div style=""display:grid; grid-template-columns: 1fr 1fr; gap:8px; margin-bottom:8px;"">
        <div>
          <div style=""font-size:10px; color:#94a3b8; margin-bottom:3px; font-weight:700;"">IMAGE / VIDEO FIT</div>
          <select id=""standbyFitSelect"" onchange=""saveStandbyOptions()"" style=""width:100%; padding:6px 7px; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:7px; font-size:11px;"">
            <option value=""cover"">Fill Screen (Edge-to-Edge)</option>
            <option value=""contain"">Fit (No Cropping)</option>
          </select>
        </div>
        <div>
          <div style=""font-size:10px; color:#94a3b8; margin-bottom:3px; font-weight:700;"">SLIDESHOW INTERVAL</div>
          <select id=""standbySlideSec"" onchange=""saveStandbyOptions()"" style=""width:100%; padding:6px 7px; background:#020617; color:#f8fafc; border:1px solid #475569; border-radius:7px; font-size:11px;"">
            <option value=""5"">Every 5 seconds</option>
            <option value=""8"" selected>Every 8 seconds</option>
            <option value=""12"">Every 12 seconds</option>
            <option value=""20"">Every 20 seconds</option>
            <option value=""30"">Every 30 seconds</option>
          </select>
        </div>
      </div>

      <div style=""margin-bottom:2px;"">
        <div style=""font-size:10px; color:#c4b5fd; font-weight:700; margin-bottom:5px;"">✨ Optional Event Title Overlay</div>
        <input type=""text"" id=""standbyTitleInput"" placeholder=""Event Title (e.g. Annual Prize Giving 2026)"" style=""width:100%; box-sizing:border-box; padding:7px 9px; background:#020617; border:1px solid #475569; border-radius:7px; color:#fff; font-size:11.5px; margin-bottom:5px;"">
        <input type=""text"" id=""standbySubInput"" placeholder=""Subtitle (optional, e.g. Welcome to Our Auditorium)"" style=""width:100%; box-sizing:border-box; padding:7px 9px; background:#020617; border:1px solid #475569; border-radius:7px; color:#fff; font-size:11.5px; margin-bottom:6px;"">
        <div class=""grid-2"" style=""margin:0;"">
          <button type=""button"" class=""btn btn-sky"" style=""padding:6px 6px; font-size:10.5px; margin:0;"" onclick=""saveStandbyOptions(true)"">💾 Apply Text</button>
          <button type=""button"" class=""btn btn-slate"" style=""padding:6px 6px; font-size:10.5px; margin:0;"" onclick=""clearStandbyOverlay()"">✕ Clear Text</button>
        </div>
      </div>
    </details>

    <!-- Always-Visible Main Bell System PC Idle Standby Display Toggle -->
    <label style=""display:flex; align-items:center; gap:8px; background:rgba(15,23,42,0.82); border:1px solid #6d28d9; border-radius:8px; padding:7px 9px; font-size:11px; color:#e2e8f0; cursor:pointer; margin-bottom:8px;"">
      <input type=""checkbox"" id=""chkStandbyMainPc"" onchange=""saveStandbyOptions(true)"" style=""width:15px; height:15px; accent-color:#8b5cf6; flex-shrink:0;"">
      <span>🖥️ Also display this standby screen on <b>Main Bell System PC</b> when idle (press Esc on PC to exit)</span>
    </label>

    <!-- Saved Standby Backdrops List -->
    <div style=""padding-top:7px; border-top:1px dashed #334155;"">
      <div style=""display:flex; justify-content:space-between; align-items:center; margin-bottom:5px;"">
        <strong style=""font-size:11px; color:#c4b5fd;"">🗂️ Saved Backdrops &amp; Slides:</strong>
        <button type=""button"" onclick=""loadStandbyConfig()"" style=""background:#1e293b; color:#94a3b8; border:1px solid #475569; border-radius:6px; padding:2px 7px; font-size:10px; cursor:pointer;"">🔄 Refresh</button>
      </div>
      <div id=""standbyFilesContainer"" class=""scroll-list"" style=""display:flex; flex-direction:column; gap:5px; max-height:150px;"">
        <div style=""font-size:11px; color:#64748b; text-align:center; padding:5px 0;"">No standby images or loop videos uploaded yet.</div>
      </div>
    </div>

    <!-- Always-Accessible PC Display 2 Launcher Shortcut (visible on PC even before playing a video) -->
    <div id=""pcStandbyLauncherRow"" style=""display:none; margin-top:8px; padding-top:8px; border-top:1px dashed #334155;"">
      <div class=""grid-2"" style=""margin:0;"">
        <button type=""button"" class=""btn btn-slate"" style=""padding:7px 6px; font-size:10.5px; margin:0;"" onclick=""openDedicatedDisplayWindow()"">📺 Open Projector Window</button>
        <button type=""button"" class=""btn btn-emerald"" style=""padding:7px 6px; font-size:10.5px; margin:0;"" onclick=""downloadDisplayLauncher()"">⬇️ Download .bat Launcher</button>
      </div>
    </div>
  </div>

    </div><!-- /COLUMN 3 (BELLS & STAGE STANDBY) -->
  </div><!-- /console-grid -->

  <div class=""footer"">
    <a href=""https://www.contoso-integrators.example"" target=""_blank"" style=""color:#38bdf8; text-decoration:none;"">Contoso Integrators &bull; www.contoso-integrators.example</a><br>
    School Automation Console v4.2 &bull; Responsive Phone &amp; PC Live Sync Console
  </div>
</div><!-- /console-shell -->

  <script>
    const mediaInput = document.getElementById('mediaFile');
    const fileChosen = document.getElementById('fileChosen');
    const pBar = document.getElementById('pBar');
    const pFill = document.getElementById('pFill');
    const statusAlert = document.getElementById('statusAlert');
    const btnPtt = document.getElementById('btnPtt');
    const pttTitle = document.getElementById('pttTitle');
    const pttSub = document.getElementById('pttSub');
    const btnToggleMic = document.getElementById('btnToggleMic');
    const micTimer = document.getElementById('micTimer');
    const micBadge = document.getElementById('micBadge');
    const nativeMicInput = document.getElementById('nativeMicInput');
    const nativeMicCaptureInput = document.getElementById('nativeMicCaptureInput');
    const httpsSwitchBanner = document.getElementById('httpsSwitchBanner');

    let mediaRecorder = null;
    let audioChunks = [];
    let isRecording = false;
    let recTimerInterval = null;
    let recStartTime = 0;
    let serverHttpsPort = 8443;
    let serverHttpsAvailable = true;

    function hasInBrowserMicSupport() {
      return !!(
        (navigator.mediaDevices && navigator.mediaDevices.getUserMedia) ||
        navigator.getUserMedia ||
        navigator.webkitGetUserMedia ||
        navigator.mozGetUserMedia
      );
    }

    function configureMicModeUI() {
      if (isLiveStreaming || isStartingLive || isRecording) return;
      const isDesktopBrowser = !/Android|iPhone|iPad|iPod|Mobile/i.test(navigator.userAgent || '');
      if (hasInBrowserMicSupport()) {
        pttTitle.innerText = '🎙️ HOLD TO TALK LIVE';
        pttSub.innerText = 'Real-time wireless PA mic • Hold to speak live, release to mute';
        btnToggleMic.innerText = '🔴 GO LIVE (Hands-Free)';
        btnToggleMic.className = 'btn btn-emerald';
        micBadge.innerText = '🟢 Real-Time Mic Ready';
        micBadge.style.background = '#059669';
        if (httpsSwitchBanner) httpsSwitchBanner.style.display = 'none';
      } else {
        if (isDesktopBrowser && serverHttpsAvailable && window.location.protocol === 'http:') {
          pttTitle.innerText = '🎙️ ENABLE LIVE PC MIC (HTTPS)';
          pttSub.innerText = 'Click once to activate real-time PC microphone over HTTPS';
          btnToggleMic.innerText = '🔒 Switch to HTTPS';
        } else {
          pttTitle.innerText = '🎙️ TAP TO RECORD (HTTP MODE)';
          pttSub.innerText = 'Switch to HTTPS below for real-time live streaming';
          btnToggleMic.innerText = '🔒 Enable Real-Time Mic';
        }
        micBadge.innerText = 'HTTP Backup';
        micBadge.style.background = '#0369a1';
        if (httpsSwitchBanner && serverHttpsAvailable && window.location.protocol === 'http:') {
          httpsSwitchBanner.style.display = 'block';
        }
      }
    }

    function switchToHttpsLiveMic() {
      const targetUrl = 'https://' + window.location.hostname + ':' + serverHttpsPort + '/';
      window.location.href = targetUrl;
    }

    function triggerInstantPhoneVoiceRecorder() {
      const isDesktopBrowser = !/Android|iPhone|iPad|iPod|Mobile/i.test(navigator.userAgent || '');
      if (isDesktopBrowser && serverHttpsAvailable && window.location.protocol === 'http:') {
        switchToHttpsLiveMic();
        return;
      }
      if (nativeMicCaptureInput) {
        nativeMicCaptureInput.click();
      } else if (nativeMicInput) {
        nativeMicInput.click();
      }
    }

    if (mediaInput) {
      mediaInput.addEventListener('change', function() {
        if (this.files && this.files.length > 0) {
          const f = this.files[0];
          fileChosen.innerText = '✅ Selected: ' + f.name + ' (' + (f.size / 1048576).toFixed(1) + ' MB)';
          fileChosen.style.color = '#38bdf8';
        } else {
          fileChosen.innerText = 'No file selected yet';
          fileChosen.style.color = '#94a3b8';
        }
      });
    }

    if (nativeMicInput) {
      nativeMicInput.addEventListener('change', function() {
        if (this.files && this.files.length > 0) {
          uploadDirectAudioFile(this.files[0]);
        }
      });
    }

    if (nativeMicCaptureInput) {
      nativeMicCaptureInput.addEventListener('change', function() {
        if (this.files && this.files.length > 0) {
          uploadDirectAudioFile(this.files[0]);
        }
      });
    }

    function showAlert(msg, isSuccess) {
      statusAlert.innerText = msg;
      statusAlert.style.display = 'block';
      statusAlert.style.background = isSuccess ? '#065f46' : '#991b1b';
      statusAlert.style.color = 'white';
      setTimeout(() => { statusAlert.style.display = 'none'; }, 5000);
    }

    // --- 1. REMOTE BELL & PLAYBACK ACTIONS ---
    function sendAction(actionName) {
      const url = '/action?action=' + encodeURIComponent(actionName);
      fetch(url, {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'action=' + encodeURIComponent(actionName)
      })
      .then(r => r.json())
      .then(data => {
        showAlert('🔔 Command Triggered: ' + actionName.replace('_', ' ').toUpperCase(), true);
        if (actionName === 'stop' || actionName === 'pause' || actionName === 'resume' || actionName === 'replay') {
          if (actionName === 'stop') syncConsecutiveNoneCount = 2;
          setTimeout(() => pollPlaybackSync(actionName === 'replay'), 450);
        }
      })
      .catch(err => {
        fetch(url)
          .then(r => r.json())
          .then(() => showAlert('🔔 Command Triggered: ' + actionName.replace('_', ' ').toUpperCase(), true))
          .catch(() => showAlert('❌ Could not send command. Check Wi-Fi.', false));
      });
    }

    // --- 2. UPLOAD MEDIA FILES (VIDEOS & SONGS) ---
    function uploadMedia() {
      if (!mediaInput || !mediaInput.files || mediaInput.files.length === 0) {
        alert('Please choose a video or audio file first!');
        return;
      }
      const file = mediaInput.files[0];
      const formData = new FormData();
      formData.append('file', file);

      pBar.style.display = 'block';
      pFill.style.width = '0%';
      document.getElementById('btnUpload').disabled = true;

      const xhr = new XMLHttpRequest();
      xhr.open('POST', '/upload', true);

      xhr.upload.onprogress = function(e) {
        if (e.lengthComputable) {
          const pct = Math.round((e.loaded / e.total) * 100);
          pFill.style.width = pct + '%';
        }
      };

      xhr.onload = function() {
        pBar.style.display = 'none';
        document.getElementById('btnUpload').disabled = false;
        if (xhr.status === 200) {
          showAlert('✅ Broadcast Started! Playing on school screen & amplifier.', true);
          mediaInput.value = '';
          fileChosen.innerText = 'No file selected yet';
          fileChosen.style.color = '#94a3b8';
          loadSavedMedia();
          setTimeout(() => pollPlaybackSync(true), 700);
        } else {
          showAlert('❌ Upload failed. Please try again.', false);
        }
      };

      xhr.onerror = function() {
        pBar.style.display = 'none';
        document.getElementById('btnUpload').disabled = false;
        showAlert('❌ Network error. Check Wi-Fi connection.', false);
      };

      xhr.send(formData);
    }

    function uploadDirectAudioFile(file) {
      if (!file) return;
      showAlert('⏳ Transmitting voice recording to amplifier...', true);
      const chkChime = document.getElementById('chkChime');
      const chimeParam = (chkChime && chkChime.checked) ? '1' : '0';
      const formData = new FormData();
      formData.append('file', file, 'mic_announcement_' + file.name);

      fetch('/mic_broadcast?chime=' + chimeParam, {
        method: 'POST',
        body: formData
      })
      .then(r => r.json())
      .then(data => {
        showAlert('📢 Voice announcement broadcasted over school amplifier!', true);
        if (nativeMicInput) nativeMicInput.value = '';
      })
      .catch(err => {
        showAlert('❌ Could not transmit voice announcement. Check Wi-Fi.', false);
      });
    }

    // --- 3. YOUTUBE BROADCAST (SINGLE VIDEO OR FULL PLAYLIST) ---
    function broadcastYouTube(inBrowser) {
      const ytInput = document.getElementById('ytUrl');
      const url = (ytInput ? ytInput.value : '').trim();
      if (!url) {
        alert('Please paste a YouTube video or playlist URL first!');
        return;
      }
      const looksLikePlaylist = /[?&]list=/i.test(url);
      if (looksLikePlaylist && !inBrowser) {
        showAlert('⏳ Importing YouTube playlist & starting fullscreen playback...', true);
      }
      fetch('/youtube?url=' + encodeURIComponent(url) + '&browser=' + (inBrowser ? '1' : '0'), {
        method: 'POST'
      })
      .then(r => r.json())
      .then(data => {
        if (data.success) {
          if (data.isPlaylist && data.importedCount > 0) {
            if (data.allRestricted) {
              showAlert('⚠️ Loaded ' + data.importedCount + ' playlist videos, but all are Embed Restricted. Tap 🌐 Browser next to any video in the queue to play it on PC!', false);
            } else if (data.restrictedCount > 0) {
              showAlert('📺 Loaded ' + data.importedCount + ' playlist videos (' + data.restrictedCount + ' embed-restricted marked & auto-skipped; tap 🌐 Browser to play them).', true);
            } else {
              showAlert('📺 Loaded ' + data.importedCount + ' videos from YouTube Playlist & started fullscreen playback!', true);
            }
            loadYouTubeQueue();
            if (data.importedCount > 30) {
              setTimeout(loadYouTubeQueue, 3500);
              setTimeout(loadYouTubeQueue, 8000);
            }
          } else if (data.isPlaylist && data.nativePlaylist) {
            showAlert('📺 YouTube Playlist / Mix launched in fullscreen player!', true);
          } else {
            showAlert('📺 YouTube Video launched on school screen!', true);
          }
          ytInput.value = '';
          setTimeout(() => pollPlaybackSync(true), 700);
        } else {
          showAlert('❌ ' + (data.error || 'Failed to open YouTube'), false);
        }
      })
      .catch(err => {
        showAlert('❌ Could not send YouTube link. Check Wi-Fi.', false);
      });
    }

    // --- 4. REAL-TIME WEBSOCKET LIVE WIRELESS PA MIC + BACKUP RECORD & SEND ---
    let audioCtx = null;
    let scriptNode = null;
    let micSource = null;
    let micMediaStream = null;
    let pcmBuffers = [];
    let recordingSampleRate = 44100;

    // Real-time live WebSocket + HTTPS Fetch streaming state
    let isLiveStreaming = false;
    let isStartingLive = false;
    let isLiveLatchMode = false;
    let liveTransport = 'none'; // 'ws' or 'http'
    let liveWs = null;
    let liveHttpSid = 0;
    let liveHttpQueue = [];
    let liveHttpSending = false;
    let liveHttpPendingSamples = [];
    let liveHttpPendingLen = 0;
    let liveAudioCtx = null;
    let liveScriptNode = null;
    let liveMicSource = null;
    let liveMicStream = null;
    let liveTimerInterval = null;
    let liveStartTime = 0;
    let liveGainFactor = 1.1;
    let livePttPointerDown = false;
    let liveLastTouchMs = 0;
    let liveResamplePhase = 0;
    const LIVE_TARGET_RATE = 22050;
    let liveClientId = '';
    try {
      liveClientId = sessionStorage.getItem('sb_live_cid') || '';
      if (!liveClientId) {
        liveClientId = 'dev_' + Math.random().toString(36).slice(2, 10) + '_' + (Date.now() % 10000);
        sessionStorage.setItem('sb_live_cid', liveClientId);
      }
    } catch (e) {
      liveClientId = 'dev_' + Math.random().toString(36).slice(2, 10);
    }

    function updateDuckIndicatorPills(isDucked) {
      const p1 = document.getElementById('liveDuckPill');
      if (p1) {
        p1.style.display = isLiveStreaming ? 'block' : 'none';
        p1.innerText = isDucked ? '🗣️ SPEAKING — Background Music Ducked (18%)' : '🎵 Silent — Background Music Full Volume';
        p1.style.color = isDucked ? '#fbbf24' : '#34d399';
        p1.style.borderColor = isDucked ? '#f59e0b' : '#334155';
      }
      const p2 = document.getElementById('pcMicDuckPill');
      if (p2) {
        if (!pcMicCurrentActive) {
          p2.innerText = '⚪ PC Mic OFF';
          p2.style.color = '#64748b';
          p2.style.borderColor = '#334155';
        } else {
          p2.innerText = isDucked ? '🗣️ SPEAKING — Music Ducked' : '🎵 Silent — Music Full';
          p2.style.color = isDucked ? '#fbbf24' : '#34d399';
          p2.style.borderColor = isDucked ? '#f59e0b' : '#10b981';
        }
      }
    }

    function onLiveBgOrSensChange() {
      const bg = (document.getElementById('liveMicBgMode') || {}).value || 'voice_duck';
      const sens = (document.getElementById('liveMicSens') || {}).value || 'medium';
      try {
        localStorage.setItem('sb_live_bg_mode', bg);
        localStorage.setItem('sb_live_sens', sens);
      } catch (e) {}
      if (isLiveStreaming) {
        fetch('/live_mic_http_mode?bg=' + encodeURIComponent(bg) + '&sens=' + encodeURIComponent(sens), { method: 'POST' }).catch(() => {});
      }
    }
    try {
      const savedBg = localStorage.getItem('sb_live_bg_mode');
      const bgSel = document.getElementById('liveMicBgMode');
      if (bgSel && (savedBg === 'voice_duck' || savedBg === 'duck' || savedBg === 'pause' || savedBg === 'keep')) {
        bgSel.value = savedBg;
      }
      const savedSens = localStorage.getItem('sb_live_sens');
      const sensSel = document.getElementById('liveMicSens');
      if (sensSel && (savedSens === 'low' || savedSens === 'medium' || savedSens === 'high')) {
        sensSel.value = savedSens;
      }
    } catch (e) {}

    function onLiveGainChange(val) {
      const pct = Math.max(50, Math.min(200, parseInt(val, 10) || 110));
      liveGainFactor = pct / 100.0;
      const lbl = document.getElementById('liveGainLabel');
      if (lbl) lbl.innerText = pct + '%';
    }

    function onLiveLatencyChange(val) {
      const m = (val === 'smooth') ? 'smooth' : 'fast';
      if (liveTransport === 'ws' && liveWs && liveWs.readyState === 1) {
        try { liveWs.send(JSON.stringify({ cmd: 'mode', mode: m })); } catch (e) {}
      } else if (liveTransport === 'http' && liveHttpSid > 0) {
        fetch('/live_mic_http_mode?mode=' + m, { method: 'POST' }).catch(() => {});
      }
    }

    function setVuMeterLevel(level01) {
      const bar = document.getElementById('liveVuFill');
      if (!bar) return;
      const pct = Math.max(0, Math.min(100, Math.round(level01 * 100)));
      bar.style.width = pct + '%';
    }

    function updateRemoteLiveMicStatus(isBusyRemote) {
      const banner = document.getElementById('liveMicBusyBanner');
      if (banner) {
        banner.style.display = (isBusyRemote && !isLiveStreaming) ? 'block' : 'none';
      }
      if (!isLiveStreaming && !isRecording && isBusyRemote && micBadge) {
        micBadge.innerText = '🔴 PA IN USE';
        micBadge.style.background = '#c2410c';
      }
    }

    function downsampleAndEncodePcm16(floatSamples, inputRate, targetRate, gain, useNoiseGate) {
      // Compute RMS for VU meter & anti-feedback noise gate
      let sumSq = 0;
      for (let i = 0; i < floatSamples.length; i++) {
        const s = floatSamples[i];
        sumSq += s * s;
      }
      const rms = Math.sqrt(sumSq / (floatSamples.length || 1));
      setVuMeterLevel(Math.min(1.0, rms * 5.0 * gain));

      const ratio = inputRate / targetRate;
      const outLen = Math.max(1, Math.ceil((floatSamples.length - liveResamplePhase) / ratio));
      const out = new Int16Array(outLen);
      const gated = (useNoiseGate && rms < 0.012);

      let pos = liveResamplePhase;
      for (let i = 0; i < outLen; i++) {
        if (gated) {
          out[i] = 0;
        } else {
          const idx = Math.floor(pos);
          const frac = pos - idx;
          const s0 = floatSamples[idx] || 0;
          const s1 = floatSamples[Math.min(idx + 1, floatSamples.length - 1)] || 0;
          let sample = (s0 + (s1 - s0) * frac) * gain;
          // Smooth soft limiter prevents harsh digital clipping if MC shouts
          if (sample > 0.92) sample = 0.92 + Math.tanh((sample - 0.92) * 3.0) * 0.07;
          else if (sample < -0.92) sample = -0.92 + Math.tanh((sample + 0.92) * 3.0) * 0.07;
          sample = Math.max(-1.0, Math.min(1.0, sample));
          out[i] = sample < 0 ? (sample * 0x8000) : (sample * 0x7FFF);
        }
        pos += ratio;
      }
      liveResamplePhase = pos - floatSamples.length;
      if (liveResamplePhase < 0 || isNaN(liveResamplePhase)) liveResamplePhase = 0;
      return out.buffer;
    }

    function pumpLiveHttpQueue() {
      if (liveHttpSending || !isLiveStreaming || liveTransport !== 'http' || !liveHttpSid) return;
      if (liveHttpQueue.length === 0) return;
      // Drop stale backlog if network stalls so live voice stays real-time
      while (liveHttpQueue.length > 4) liveHttpQueue.shift();
      const buf = liveHttpQueue.shift();
      liveHttpSending = true;
      fetch('/live_mic_http_chunk?sid=' + liveHttpSid, {
        method: 'POST',
        cache: 'no-store',
        headers: { 'Content-Type': 'application/octet-stream' },
        body: buf
      })
        .then(r => r.json())
        .then(res => {
          liveHttpSending = false;
          if (res && typeof res.ducked === 'boolean') updateDuckIndicatorPills(res.ducked);
          if (res && res.closed && isLiveStreaming) {
            showAlert('⚠️ Live PA Mic session was closed or taken over.', false);
            stopLiveStreaming(true);
            return;
          }
          if (liveHttpQueue.length > 0) pumpLiveHttpQueue();
        })
        .catch(() => {
          liveHttpSending = false;
          if (isLiveStreaming && liveHttpQueue.length > 0) {
            setTimeout(pumpLiveHttpQueue, 60);
          }
        });
    }

    function attachLiveAudioCapture(stream, audioCtxInstance, transportLabel) {
      if (!isLiveStreaming || !stream) return;
      try {
        liveAudioCtx = audioCtxInstance;
        if (liveAudioCtx.state === 'suspended') {
          liveAudioCtx.resume().catch(() => {});
        }
        const inRate = liveAudioCtx.sampleRate || 44100;
        liveMicSource = liveAudioCtx.createMediaStreamSource(stream);
        liveScriptNode = liveAudioCtx.createScriptProcessor(2048, 1, 1);
        liveHttpPendingSamples = [];
        liveHttpPendingLen = 0;

        liveScriptNode.onaudioprocess = function(ev) {
          if (!isLiveStreaming) return;
          const input = ev.inputBuffer.getChannelData(0);
          const useGate = !!(document.getElementById('chkNoiseGate') || {}).checked;
          const pcmBuf = downsampleAndEncodePcm16(input, inRate, LIVE_TARGET_RATE, liveGainFactor, useGate);

          if (liveTransport === 'ws') {
            if (liveWs && liveWs.readyState === 1 && liveWs.bufferedAmount < 32768) {
              try { liveWs.send(pcmBuf); } catch (e) {}
            }
          } else if (liveTransport === 'http' && liveHttpSid > 0) {
            // Batch ~2 frames (~85ms, ~3.7 KB) for ultra-smooth HTTPS live streaming with zero crackle
            const chunkU8 = new Uint8Array(pcmBuf);
            liveHttpPendingSamples.push(chunkU8);
            liveHttpPendingLen += chunkU8.length;
            if (liveHttpPendingLen >= 3600) {
              const merged = new Uint8Array(liveHttpPendingLen);
              let off = 0;
              for (let i = 0; i < liveHttpPendingSamples.length; i++) {
                merged.set(liveHttpPendingSamples[i], off);
                off += liveHttpPendingSamples[i].length;
              }
              liveHttpPendingSamples = [];
              liveHttpPendingLen = 0;
              liveHttpQueue.push(merged.buffer);
              pumpLiveHttpQueue();
            }
          }
        };
        liveMicSource.connect(liveScriptNode);
        const silentGain = liveAudioCtx.createGain();
        silentGain.gain.value = 0;
        liveScriptNode.connect(silentGain);
        silentGain.connect(liveAudioCtx.destination);

        liveStartTime = Date.now();
        micTimer.innerText = '🔴 LIVE (' + transportLabel + '): 00:00';
        if (liveTimerInterval) clearInterval(liveTimerInterval);
        liveTimerInterval = setInterval(() => {
          const sec = Math.floor((Date.now() - liveStartTime) / 1000);
          const mm = Math.floor(sec / 60);
          const ss = sec % 60;
          micTimer.innerText = '🔴 LIVE (' + transportLabel + '): ' + (mm < 10 ? '0' : '') + mm + ':' + (ss < 10 ? '0' : '') + ss;
        }, 500);
      } catch (err) {
        showAlert('❌ Audio capture error: ' + (err.message || err), false);
        stopLiveStreaming(true);
      }
    }

    function startHttpLiveFallback(audioCtxInstance, latMode, chimeParam, forceTakeover, bgMode, sensMode) {
      if (!isLiveStreaming) return;
      const url = '/live_mic_http_start?rate=' + LIVE_TARGET_RATE +
        '&mode=' + encodeURIComponent(latMode) +
        '&chime=' + chimeParam +
        '&bg=' + encodeURIComponent(bgMode || 'voice_duck') +
        '&sens=' + encodeURIComponent(sensMode || 'medium') +
        '&cid=' + encodeURIComponent(liveClientId) +
        '&takeover=' + (forceTakeover ? '1' : '0');

      fetch(url, { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(data => {
          if (!isLiveStreaming) {
            if (data && data.sid) fetch('/live_mic_http_stop?sid=' + data.sid, { method: 'POST' }).catch(() => {});
            return;
          }
          if (!data || !data.ok) {
            if (data && data.busy) {
              updateRemoteLiveMicStatus(true);
              showAlert('⚠️ ' + (data.message || 'Live PA Mic is currently ON AIR from another device.'), false);
            } else {
              showAlert('❌ Could not start Live PA Mic on server.', false);
            }
            stopLiveStreaming(true);
            return;
          }
          liveTransport = 'http';
          liveHttpSid = data.sid;
          liveHttpQueue = [];
          liveHttpSending = false;
          attachLiveAudioCapture(liveMicStream, audioCtxInstance, 'HTTPS Live');
        })
        .catch(err => {
          if (isLiveStreaming) {
            showAlert('❌ Could not connect to Live PA server. Check Wi-Fi.', false);
            stopLiveStreaming(true);
          }
        });
    }

    async function startLiveStreaming(latchMode, forceTakeover) {
      if (isLiveStreaming || isStartingLive) return;
      if (isRecording) stopRecording();

      if (!hasInBrowserMicSupport()) {
        if (serverHttpsAvailable && window.location.protocol === 'http:') {
          switchToHttpsLiveMic();
        } else {
          triggerInstantPhoneVoiceRecorder();
        }
        return;
      }

      isStartingLive = true;

      // CRITICAL: Create & unlock AudioContext SYNCHRONOUSLY inside the user's tap/click gesture
      // BEFORE any await — otherwise Android Chrome & iOS Safari suspend audio capture!
      let gestureAudioCtx = null;
      try {
        const AudioCtxClass = window.AudioContext || window.webkitAudioContext;
        if (AudioCtxClass) {
          gestureAudioCtx = new AudioCtxClass();
          if (gestureAudioCtx.state === 'suspended') {
            gestureAudioCtx.resume().catch(() => {});
          }
        }
      } catch (e) {}

      if (!gestureAudioCtx) {
        isStartingLive = false;
        showAlert('❌ This browser does not support Web Audio live mic.', false);
        return;
      }

      liveMicStream = await initMicStream();
      isStartingLive = false;
      if (!liveMicStream) {
        try { gestureAudioCtx.close(); } catch (e) {}
        return;
      }

      // If user released Push-to-Talk while granting mic permission, cancel cleanly
      if (!latchMode && !livePttPointerDown) {
        try { liveMicStream.getTracks().forEach(t => t.stop()); } catch (e) {}
        try { gestureAudioCtx.close(); } catch (e) {}
        liveMicStream = null;
        return;
      }

      const latMode = (document.getElementById('liveMicLatency') || {}).value || 'fast';
      const bgMode = (document.getElementById('liveMicBgMode') || {}).value || 'voice_duck';
      const sensMode = (document.getElementById('liveMicSens') || {}).value || 'medium';
      const chkChime = document.getElementById('chkChime');
      const chimeParam = (chkChime && chkChime.checked) ? '1' : '0';
      const wsProto = (window.location.protocol === 'https:') ? 'wss:' : 'ws:';
      const wsUrl = wsProto + '//' + window.location.host + '/live_mic_ws?rate=' + LIVE_TARGET_RATE +
        '&mode=' + encodeURIComponent(latMode) + '&chime=' + chimeParam +
        '&bg=' + encodeURIComponent(bgMode) + '&sens=' + encodeURIComponent(sensMode) +
        '&cid=' + encodeURIComponent(liveClientId) + '&takeover=' + (forceTakeover ? '1' : '0');

      isLiveStreaming = true;
      isLiveLatchMode = !!latchMode;
      liveTransport = 'none';
      liveHttpSid = 0;
      liveResamplePhase = 0;
      liveAudioCtx = gestureAudioCtx;

      const busyBanner = document.getElementById('liveMicBusyBanner');
      if (busyBanner) busyBanner.style.display = 'none';

      btnPtt.classList.add('recording');
      pttTitle.innerText = '🔴 LIVE ON AIR — SPEAK NOW';
      pttSub.innerText = latchMode ? 'Hands-Free Live Mic active • Tap STOP below when finished' : 'Streaming LIVE to school speakers • Release to stop';
      btnToggleMic.innerText = '⏹ STOP LIVE MIC';
      btnToggleMic.className = 'btn btn-rose';
      micBadge.innerText = '🔴 LIVE ON AIR';
      micBadge.style.background = '#dc2626';
      micTimer.innerText = 'Connecting live stream...';
      updateDuckIndicatorPills(false);

      // On self-signed HTTPS (:8443), go DIRECTLY to HTTPS fetch() live PCM streaming!
      // Avoids wss:// self-signed cert rejections AND eliminates wss-vs-HTTP self-collision races.
      if (window.location.protocol === 'https:') {
        startHttpLiveFallback(gestureAudioCtx, latMode, chimeParam, forceTakeover, bgMode, sensMode);
        return;
      }

      // On plain HTTP (localhost/desktop), attempt WebSocket first with instant HTTP fallback!
      let wsConnected = false;
      let fellBackToHttp = false;
      let wsTimeout = null;

      const triggerHttpFallback = () => {
        if (fellBackToHttp || wsConnected || !isLiveStreaming) return;
        fellBackToHttp = true;
        if (wsTimeout) { clearTimeout(wsTimeout); wsTimeout = null; }
        if (liveWs) {
          const oldWs = liveWs;
          liveWs = null;
          try { oldWs.onopen = null; oldWs.onerror = null; oldWs.onclose = null; oldWs.close(); } catch (e) {}
        }
        startHttpLiveFallback(gestureAudioCtx, latMode, chimeParam, forceTakeover, bgMode, sensMode);
      };

      try {
        liveWs = new WebSocket(wsUrl);
        liveWs.binaryType = 'arraybuffer';
        wsTimeout = setTimeout(triggerHttpFallback, 1100);
      } catch (e) {
        triggerHttpFallback();
        return;
      }

      liveWs.onopen = function() {
        if (!isLiveStreaming || fellBackToHttp) return;
        wsConnected = true;
        if (wsTimeout) { clearTimeout(wsTimeout); wsTimeout = null; }
        liveTransport = 'ws';
        attachLiveAudioCapture(liveMicStream, gestureAudioCtx, 'WS Live');
      };

      liveWs.onmessage = function(ev) {
        try {
          const msg = JSON.parse(ev.data);
          if (msg && msg.type === 'busy') {
            stopLiveStreaming(true);
            updateRemoteLiveMicStatus(true);
            showAlert('⚠️ ' + (msg.message || 'Live PA Mic is currently in use by another device.'), false);
          }
        } catch (e) {}
      };

      liveWs.onerror = function() {
        if (!wsConnected) {
          // Self-signed HTTPS cert rejected wss:// -> switch seamlessly to HTTPS fetch() streaming without turning OFF!
          triggerHttpFallback();
        } else if (isLiveStreaming) {
          showAlert('❌ Live Mic connection lost. Check Wi-Fi.', false);
          stopLiveStreaming(true);
        }
      };

      liveWs.onclose = function() {
        if (!wsConnected) {
          triggerHttpFallback();
        } else if (isLiveStreaming && liveTransport === 'ws') {
          stopLiveStreaming(false);
        }
      };
    }

    function stopLiveStreaming(silent) {
      const wasLive = isLiveStreaming;
      const oldTransport = liveTransport;
      const oldSid = liveHttpSid;
      isLiveStreaming = false;
      isStartingLive = false;
      isLiveLatchMode = false;
      liveTransport = 'none';
      liveHttpSid = 0;
      liveHttpQueue = [];
      liveHttpPendingSamples = [];
      liveHttpPendingLen = 0;
      liveHttpSending = false;
      livePttPointerDown = false;
      if (liveTimerInterval) { clearInterval(liveTimerInterval); liveTimerInterval = null; }

      if (liveScriptNode) { try { liveScriptNode.disconnect(); } catch (e) {} liveScriptNode = null; }
      if (liveMicSource) { try { liveMicSource.disconnect(); } catch (e) {} liveMicSource = null; }
      if (liveAudioCtx) { try { liveAudioCtx.close(); } catch (e) {} liveAudioCtx = null; }
      if (liveMicStream) { try { liveMicStream.getTracks().forEach(t => t.stop()); } catch (e) {} liveMicStream = null; }
      if (liveWs) {
        const sock = liveWs;
        liveWs = null;
        try {
          sock.onclose = null;
          sock.onerror = null;
          if (sock.readyState === 1) sock.send(JSON.stringify({ cmd: 'stop' }));
        } catch (e) {}
        try { sock.close(); } catch (e) {}
      }
      if (oldTransport === 'http' && oldSid > 0) {
        fetch('/live_mic_http_stop?sid=' + oldSid, { method: 'POST', keepalive: true }).catch(() => {});
      }

      setVuMeterLevel(0);
      updateDuckIndicatorPills(false);
      btnPtt.classList.remove('recording');
      micTimer.innerText = 'Ready';
      configureMicModeUI();
      if (wasLive && !silent) {
        showAlert('⏹ Live Wireless PA Mic turned OFF.', true);
      }
    }

    function takeOverLiveMic() {
      startLiveStreaming(true, true);
    }

    // Auto-stop live mic if phone locks, switches apps, or page closes (prevents stuck-open PA mic!)
    document.addEventListener('visibilitychange', () => {
      if (document.hidden && isLiveStreaming) stopLiveStreaming();
    });
    window.addEventListener('beforeunload', () => {
      if (isLiveStreaming) stopLiveStreaming(true);
    });

    async function initMicStream() {
      // 1. Try modern navigator.mediaDevices.getUserMedia
      if (navigator.mediaDevices && navigator.mediaDevices.getUserMedia) {
        try {
          const stream = await navigator.mediaDevices.getUserMedia({
            audio: {
              echoCancellation: true,
              noiseSuppression: true,
              autoGainControl: true
            }
          });
          return stream;
        } catch (e) {
          if (e.name === 'NotAllowedError' || e.name === 'PermissionDeniedError') {
            showAlert('❌ Microphone permission denied in browser.', false);
          } else {
            showAlert('❌ Microphone error: ' + (e.message || e.name), false);
          }
          return null;
        }
      }

      // 2. Try legacy getUserMedia
      const legacyGUM = navigator.getUserMedia || navigator.webkitGetUserMedia || navigator.mozGetUserMedia;
      if (legacyGUM) {
        try {
          const stream = await new Promise((resolve, reject) => {
            legacyGUM.call(navigator, { audio: true }, resolve, reject);
          });
          return stream;
        } catch (e) {
          showAlert('❌ Microphone error: ' + (e.message || e.name), false);
          return null;
        }
      }

      // 3. Browser is on plain HTTP without getUserMedia -> Automatically open phone's native voice recorder in 1 tap!
      triggerInstantPhoneVoiceRecorder();
      return null;
    }

    async function startRecording() {
      if (isRecording) return;
      micMediaStream = await initMicStream();
      if (!micMediaStream) return;

      pcmBuffers = [];
      audioChunks = [];

      // Attempt 1: Web Audio API for 16-bit PCM WAV
      try {
        const AudioCtxClass = window.AudioContext || window.webkitAudioContext;
        if (AudioCtxClass) {
          audioCtx = new AudioCtxClass();
          if (audioCtx.state === 'suspended') {
            await audioCtx.resume();
          }
          recordingSampleRate = audioCtx.sampleRate || 44100;
          micSource = audioCtx.createMediaStreamSource(micMediaStream);
          scriptNode = audioCtx.createScriptProcessor(4096, 1, 1);
          scriptNode.onaudioprocess = function(e) {
            if (!isRecording) return;
            const input = e.inputBuffer.getChannelData(0);
            pcmBuffers.push(new Float32Array(input));
          };
          micSource.connect(scriptNode);
          const silentGain = audioCtx.createGain();
          silentGain.gain.value = 0;
          scriptNode.connect(silentGain);
          silentGain.connect(audioCtx.destination);
        }
      } catch (e) {
        audioCtx = null;
      }

      // Attempt 2: Fallback to standard MediaRecorder
      if (!audioCtx) {
        try {
          const mime = MediaRecorder.isTypeSupported('audio/mp4') ? 'audio/mp4' : (MediaRecorder.isTypeSupported('audio/webm') ? 'audio/webm' : '');
          const opts = mime ? { mimeType: mime } : {};
          mediaRecorder = new MediaRecorder(micMediaStream, opts);
          mediaRecorder.ondataavailable = function(e) {
            if (e.data && e.data.size > 0) audioChunks.push(e.data);
          };
          mediaRecorder.start(100);
        } catch (e) { }
      }

      isRecording = true;
      recStartTime = Date.now();

      btnPtt.classList.add('recording');
      pttTitle.innerText = '🔴 SPEAKING NOW...';
      pttSub.innerText = 'Release button to broadcast through amplifier';
      micBadge.innerText = 'BROADCASTING';
      micBadge.style.background = '#dc2626';

      recTimerInterval = setInterval(() => {
        const elapsed = Math.floor((Date.now() - recStartTime) / 1000);
        micTimer.innerText = '🎙️ Recording: ' + (elapsed < 10 ? '0' : '') + elapsed + 's';
      }, 500);
    }

    function stopRecording() {
      if (!isRecording) return;
      isRecording = false;
      clearInterval(recTimerInterval);

      btnPtt.classList.remove('recording');
      pttTitle.innerText = '⏳ BROADCASTING...';
      pttSub.innerText = 'Sending voice to school amplifier...';
      micTimer.innerText = 'Sending to amplifier...';

      if (scriptNode) {
        try { scriptNode.disconnect(); } catch (e) { }
        scriptNode = null;
      }
      if (micSource) {
        try { micSource.disconnect(); } catch (e) { }
        micSource = null;
      }
      if (audioCtx) {
        try { audioCtx.close(); } catch (e) { }
        audioCtx = null;
      }
      if (micMediaStream) {
        try { micMediaStream.getTracks().forEach(t => t.stop()); } catch (e) { }
        micMediaStream = null;
      }
      if (mediaRecorder && mediaRecorder.state !== 'inactive') {
        try { mediaRecorder.stop(); } catch (e) { }
      }

      setTimeout(uploadMicRecording, 200);
    }

    function buildWavBlob() {
      if (!pcmBuffers || pcmBuffers.length === 0) return null;
      let totalLength = 0;
      for (let i = 0; i < pcmBuffers.length; i++) totalLength += pcmBuffers[i].length;
      let merged = new Float32Array(totalLength);
      let offset = 0;
      for (let i = 0; i < pcmBuffers.length; i++) {
        merged.set(pcmBuffers[i], offset);
        offset += pcmBuffers[i].length;
      }

      const targetRate = 22050;
      let samples;
      if (recordingSampleRate !== targetRate) {
        const ratio = recordingSampleRate / targetRate;
        const newLen = Math.round(merged.length / ratio);
        samples = new Float32Array(newLen);
        for (let i = 0; i < newLen; i++) {
          const idx = Math.floor(i * ratio);
          samples[i] = merged[idx];
        }
      } else {
        samples = merged;
      }

      const buffer = new ArrayBuffer(44 + samples.length * 2);
      const view = new DataView(buffer);

      function writeStr(pos, str) {
        for (let i = 0; i < str.length; i++) view.setUint8(pos + i, str.charCodeAt(i));
      }

      writeStr(0, 'RIFF');
      view.setUint32(4, 36 + samples.length * 2, true);
      writeStr(8, 'WAVE');
      writeStr(12, 'fmt ');
      view.setUint32(16, 16, true);
      view.setUint16(20, 1, true);
      view.setUint16(22, 1, true);
      view.setUint32(24, targetRate, true);
      view.setUint32(28, targetRate * 2, true);
      view.setUint16(32, 2, true);
      view.setUint16(34, 16, true);
      writeStr(36, 'data');
      view.setUint32(40, samples.length * 2, true);

      let byteOffset = 44;
      for (let i = 0; i < samples.length; i++, byteOffset += 2) {
        let s = Math.max(-1, Math.min(1, samples[i]));
        view.setInt16(byteOffset, s < 0 ? s * 0x8000 : s * 0x7FFF, true);
      }

      return new Blob([view], { type: 'audio/wav' });
    }

    function uploadMicRecording() {
      let audioBlob = null;
      let filename = 'mic_announcement.wav';

      if (pcmBuffers && pcmBuffers.length > 0) {
        audioBlob = buildWavBlob();
      } else if (audioChunks && audioChunks.length > 0) {
        const mime = (mediaRecorder && mediaRecorder.mimeType) ? mediaRecorder.mimeType : 'audio/webm';
        const ext = mime.indexOf('mp4') !== -1 ? '.m4a' : '.webm';
        filename = 'mic_announcement' + ext;
        audioBlob = new Blob(audioChunks, { type: mime });
        audioChunks = [];
      }

      if (!audioBlob || audioBlob.size < 100) {
        resetMicUI();
        return;
      }

      const chkChime = document.getElementById('chkChime');
      const chimeParam = (chkChime && chkChime.checked) ? '1' : '0';
      const formData = new FormData();
      formData.append('file', audioBlob, filename);

      fetch('/mic_broadcast?chime=' + chimeParam, {
        method: 'POST',
        body: formData
      })
      .then(r => r.json())
      .then(data => {
        showAlert('📢 Voice announcement broadcasted over school amplifier!', true);
        resetMicUI();
      })
      .catch(err => {
        showAlert('❌ Could not transmit voice announcement. Check Wi-Fi.', false);
        resetMicUI();
      });
    }

    function resetMicUI() {
      const btnRec = document.getElementById('btnRecordBackup');
      if (btnRec) {
        btnRec.innerText = '🎙️ Record & Send';
        btnRec.className = 'btn btn-slate';
      }
      configureMicModeUI();
      micTimer.innerText = 'Ready';
    }

    // Real-Time Push-to-Talk Touch & Mouse Events (streams LIVE while held!)
    btnPtt.addEventListener('click', function(e) {
      if (!hasInBrowserMicSupport()) {
        e.preventDefault();
        if (serverHttpsAvailable && window.location.protocol === 'http:') {
          switchToHttpsLiveMic();
        } else {
          triggerInstantPhoneVoiceRecorder();
        }
      }
    });
    btnPtt.addEventListener('touchstart', function(e) {
      if (!hasInBrowserMicSupport()) return;
      e.preventDefault();
      liveLastTouchMs = Date.now();
      if (isLiveStreaming && isLiveLatchMode) { stopLiveStreaming(); return; }
      livePttPointerDown = true;
      startLiveStreaming(false, false);
    });
    btnPtt.addEventListener('touchend', function(e) {
      if (!hasInBrowserMicSupport()) return;
      e.preventDefault();
      liveLastTouchMs = Date.now();
      livePttPointerDown = false;
      if (isLiveStreaming && !isLiveLatchMode) stopLiveStreaming();
    });
    btnPtt.addEventListener('touchcancel', function(e) {
      if (!hasInBrowserMicSupport()) return;
      e.preventDefault();
      liveLastTouchMs = Date.now();
      livePttPointerDown = false;
      if (isLiveStreaming && !isLiveLatchMode) stopLiveStreaming();
    });
    btnPtt.addEventListener('mousedown', function(e) {
      if (!hasInBrowserMicSupport()) return;
      if (Date.now() - liveLastTouchMs < 700) return; // Ignore synthetic mouse events fired after touch
      if (isLiveStreaming && isLiveLatchMode) { stopLiveStreaming(); return; }
      livePttPointerDown = true;
      startLiveStreaming(false, false);
    });
    window.addEventListener('mouseup', function(e) {
      if (Date.now() - liveLastTouchMs < 700) return;
      if (livePttPointerDown) {
        livePttPointerDown = false;
        if (isLiveStreaming && !isLiveLatchMode) stopLiveStreaming();
      }
    });

    // Real-Time Hands-Free Speech Mode (Tap-to-Lock ON / OFF)
    function onToggleMicButtonClick() {
      if (!hasInBrowserMicSupport()) {
        if (serverHttpsAvailable && window.location.protocol === 'http:') {
          switchToHttpsLiveMic();
        } else {
          triggerInstantPhoneVoiceRecorder();
        }
        return;
      }
      if (!isLiveStreaming) {
        startLiveStreaming(true, false);
      } else {
        stopLiveStreaming();
      }
    }

    // Secondary Backup Mode: Record & Send Announcement (for weak Wi-Fi or HTTP)
    function toggleBackupRecordAnnouncement() {
      if (isLiveStreaming) stopLiveStreaming(true);
      if (!hasInBrowserMicSupport()) {
        triggerInstantPhoneVoiceRecorder();
        return;
      }
      const btnRec = document.getElementById('btnRecordBackup');
      if (!isRecording) {
        startRecording().then(() => {
          if (btnRec && isRecording) {
            btnRec.innerText = '⏹ Finish & Send';
            btnRec.className = 'btn btn-rose';
          }
        });
      } else {
        if (btnRec) {
          btnRec.innerText = '🎙️ Record & Send';
          btnRec.className = 'btn btn-slate';
        }
        stopRecording();
      }
    }

    // Saved Media List Functions
    function loadSavedMedia() {
      const container = document.getElementById('savedMediaContainer');
      if (!container) return;
      fetch('/shared_media_list')
        .then(r => r.json())
        .then(items => {
          if (!items || items.length === 0) {
            container.innerHTML = '<div style=""font-size:11px; color:#64748b; text-align:center; padding:10px 0; background:#0f172a; border-radius:8px; border:1px dashed #334155;"">No saved media on PC yet.<br>Choose a file above to upload and play.</div>';
            return;
          }
          let html = '';
          items.forEach(item => {
            const icon = item.isVideo ? '🎥' : '🎵';
            const safeName = escapeHtmlSafe(item.name);
            const enc = encodeURIComponent(item.name).replace(/'/g, '%27');
            html += '<div style=""display:flex; align-items:center; justify-content:space-between; background:#0f172a; border:1px solid #334155; border-radius:8px; padding:7px 9px; gap:8px;"">' +
              '<div style=""flex:1; min-width:0; text-align:left;"">' +
                '<div style=""font-size:12px; font-weight:600; color:#f1f5f9; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;"">' + icon + ' ' + safeName + '</div>' +
                '<div style=""font-size:10px; color:#94a3b8; margin-top:2px;"">' + item.size + ' &bull; ' + item.time + '</div>' +
              '</div>' +
              '<div style=""display:flex; gap:5px; flex-shrink:0;"">' +
                '<button type=""button"" class=""btn btn-emerald"" style=""padding:5px 9px; font-size:11px; border-radius:6px; margin:0;"" onclick=""playSavedMedia(\'' + enc + '\')"">▶ Play</button>' +
                '<button type=""button"" class=""btn btn-slate"" style=""padding:5px 8px; font-size:11px; border-radius:6px; margin:0; background:#334155; color:#f43f5e;"" onclick=""deleteSavedMedia(\'' + enc + '\')"" title=""Delete from PC"">🗑️</button>' +
              '</div>' +
            '</div>';
          });
          container.innerHTML = html;
        })
        .catch(() => {
          container.innerHTML = '<div style=""font-size:11px; color:#f43f5e; text-align:center; padding:6px 0;"">Could not load saved files.</div>';
        });
    }

    function playSavedMedia(encName) {
      showAlert('⏳ Starting playback on PC screen & PA...', true);
      fetch('/play_shared_media?file=' + encName, {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'file=' + encName
      })
        .then(r => r.json())
        .then(data => {
          if (data.success) {
            showAlert('✅ Playing on school screen & amplifier!', true);
            setTimeout(() => pollPlaybackSync(true), 700);
          } else {
            showAlert('❌ ' + (data.error || 'Failed to play file'), false);
          }
        })
        .catch(() => {
          showAlert('❌ Network error. Check Wi-Fi.', false);
        });
    }

    function deleteSavedMedia(encName) {
      const decoded = decodeURIComponent(encName);
      if (!confirm('Delete ""' + decoded + '"" from PC storage?')) return;
      fetch('/delete_shared_media?file=' + encName, {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'file=' + encName
      })
        .then(r => r.json())
        .then(data => {
          if (data && data.success === false) showAlert('❌ File could not be deleted: it is in use on the PC.', false);
          else showAlert('🗑️ File deleted from PC storage.', true);
          loadSavedMedia();
        })
        .catch(() => {
          showAlert('❌ Network error deleting file.', false);
        });
    }

    // Volume Control Functions
    let volDebounce = null;
    function onVolumeInput(val) {
      const badge = document.getElementById('volBadge');
      if (badge) badge.innerText = val + '%';
      if (volDebounce) clearTimeout(volDebounce);
      volDebounce = setTimeout(() => {
        onVolumeChange(val);
      }, 200);
    }

    function onVolumeChange(val) {
      fetch('/volume?vol=' + encodeURIComponent(val), {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'vol=' + encodeURIComponent(val)
      })
        .then(r => r.json())
        .then(data => {
          if (data && typeof data.volume !== 'undefined') {
            updateVolumeUI(data.volume);
          }
        })
        .catch(() => {});
    }

    function setVolPreset(val) {
      updateVolumeUI(val);
      onVolumeChange(val);
    }

    function updateVolumeUI(val) {
      const slider = document.getElementById('volSlider');
      if (slider) slider.value = val;
      const badge = document.getElementById('volBadge');
      if (badge) badge.innerText = val + '%';
    }

    function updateModeUI(modeStr) {
      const isPre = (modeStr || '').toLowerCase() === 'preschool';
      const badge = document.getElementById('modeBadge');
      const btnStd = document.getElementById('btnModeStd');
      const btnPre = document.getElementById('btnModePre');
      if (badge) {
        badge.innerText = isPre ? 'Pre-School Mode' : 'Standard School';
        badge.style.background = isPre ? '#059669' : '#0284c7';
      }
      if (btnStd) btnStd.className = isPre ? 'btn btn-slate' : 'btn btn-sky';
      if (btnPre) btnPre.className = isPre ? 'btn btn-emerald' : 'btn btn-slate';
    }

    function switchMobileMode(actionCmd) {
      sendAction(actionCmd);
      updateModeUI(actionCmd === 'mode_preschool' ? 'PreSchool' : 'StandardSchool');
    }

    let currentHolidayState = false;
    let currentEmergencyState = false;

    function updateSystemAlertsUI(data) {
      if (!data) return;
      currentHolidayState = !!data.holiday;
      currentEmergencyState = !!data.emergency;

      const emergBanner = document.getElementById('mobileEmergencyBanner');
      const emergBtn = document.getElementById('btnMobileEmergency');
      if (emergBanner) emergBanner.style.display = currentEmergencyState ? 'block' : 'none';
      if (emergBtn) {
        emergBtn.innerHTML = currentEmergencyState
          ? '⏹ STOP EMERGENCY<br><small style=""font-size:9.5px; font-weight:normal;"">Silence Siren Now</small>'
          : '🚨 Emergency Alert<br><small style=""font-size:9.5px; font-weight:normal;"">Fire / Evacuation Siren</small>';
      }

      const audioBanner = document.getElementById('mobileAudioWarnBanner');
      const audioTxt = document.getElementById('mobileAudioWarnText');
      if (audioBanner) {
        if (data.audioHealthy === false && data.audioWarning) {
          audioBanner.style.display = 'block';
          if (audioTxt) audioTxt.innerText = '⚠️ Speaker / Amplifier Warning: ' + data.audioWarning;
        } else {
          audioBanner.style.display = 'none';
        }
      }

      const holBanner = document.getElementById('mobileHolidayBanner');
      const holBtn = document.getElementById('btnMobileHoliday');
      if (holBanner) holBanner.style.display = currentHolidayState ? 'block' : 'none';
      if (holBtn) {
        holBtn.className = currentHolidayState ? 'btn btn-amber' : 'btn btn-slate';
        holBtn.innerHTML = currentHolidayState
          ? '🌴 Holiday Pause: ON<br><small style=""font-size:9.5px; font-weight:normal;"">Tap to Resume Bells</small>'
          : '🌴 Holiday Pause: OFF<br><small style=""font-size:9.5px; font-weight:normal;"">Mute Today\'s Bells</small>';
      }

      const sdBanner = document.getElementById('mobileShutdownBanner');
      const sdTxt = document.getElementById('mobileShutdownText');
      if (sdBanner) {
        if (typeof data.shutdownSeconds === 'number' && data.shutdownSeconds >= 0) {
          sdBanner.style.display = 'block';
          const m = Math.floor(data.shutdownSeconds / 60);
          const s = data.shutdownSeconds % 60;
          const mm = m < 10 ? ('0' + m) : m;
          const ss = s < 10 ? ('0' + s) : s;
          if (sdTxt) sdTxt.innerText = '⚡ PC Auto-Shutdown in ' + mm + ':' + ss + ' — Tap below to keep PC ON.';
        } else {
          sdBanner.style.display = 'none';
        }
      }
    }

    function toggleMobileHoliday() {
      setMobileHoliday(!currentHolidayState);
    }

    function setMobileHoliday(turnOn) {
      sendAction(turnOn ? 'holiday_on' : 'holiday_off');
      setTimeout(pollServerStatus, 350);
    }

    function triggerEmergencyFromMobile() {
      if (currentEmergencyState) {
        stopEmergencyFromMobile();
        return;
      }
      if (!confirm('🚨 TRIGGER EMERGENCY / EVACUATION SIREN?\n\nThis will immediately play a continuous high-volume siren across all school speakers until stopped.')) {
        return;
      }
      sendAction('emergency_start');
      setTimeout(pollServerStatus, 350);
    }

    function stopEmergencyFromMobile() {
      sendAction('emergency_stop');
      setTimeout(pollServerStatus, 350);
    }

    function unmutePcFromMobile() {
      sendAction('unmute_audio');
      setTimeout(pollServerStatus, 400);
    }

    function cancelShutdownFromMobile() {
      sendAction('cancel_shutdown');
      setTimeout(pollServerStatus, 350);
    }

    function pollServerStatus() {
      fetch('/status?t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(data => {
          if (data && typeof data.volume !== 'undefined') {
            updateVolumeUI(data.volume);
          }
          if (data && data.mode) {
            updateModeUI(data.mode);
          }
          if (data && typeof data.httpsPort === 'number') {
            serverHttpsPort = data.httpsPort;
          }
          if (data && typeof data.httpsAvailable === 'boolean') {
            serverHttpsAvailable = data.httpsAvailable;
          }
          updateSystemAlertsUI(data);
          configureMicModeUI();
          if (data && typeof data.liveMicActive === 'boolean') {
            updateRemoteLiveMicStatus(data.liveMicActive);
          }
          if (data && typeof data.pcMicActive === 'boolean' && data.pcMicActive !== pcMicCurrentActive) {
            loadPcMicStatus(false);
          }
          if (data && typeof data.bgDucked === 'boolean') {
            updateDuckIndicatorPills(data.bgDucked);
          }
          if (data && data.repeatMode) {
            updateRepeatModeUI(data.repeatMode);
          }
          if (data && typeof data.captions === 'boolean') {
            updateYouTubeCaptionsUI(data.captions);
          }
          if (data && data.playback) {
            applyRemotePlaybackState(data.playback);
          }
        })
        .catch(() => {});
    }

    // =========================================================================
    // REPEAT MODE (PLAY ONCE / LOOP ONE / LOOP ALL), PLAY ALL & YOUTUBE QUEUE
    // =========================================================================
    let currentRepeatModeUI = 'once';

    function updateRepeatModeUI(mode) {
      mode = (mode || 'once').toLowerCase();
      currentRepeatModeUI = mode;
      const bOnce = document.getElementById('btnRepOnce');
      const bOne = document.getElementById('btnRepOne');
      const bAll = document.getElementById('btnRepAll');
      const badge = document.getElementById('repeatModeBadge');

      if (bOnce) bOnce.className = (mode === 'once') ? 'btn btn-sky' : 'btn btn-slate';
      if (bOne) bOne.className = (mode === 'loop_one') ? 'btn btn-emerald' : 'btn btn-slate';
      if (bAll) bAll.className = (mode === 'loop_all') ? 'btn btn-emerald' : 'btn btn-slate';
      if (badge) {
        if (mode === 'loop_one') {
          badge.innerText = '🔂 Loop One';
          badge.style.background = '#059669';
        } else if (mode === 'loop_all') {
          badge.innerText = '🔁 Loop All';
          badge.style.background = '#059669';
        } else {
          badge.innerText = '1️⃣ Play Once';
          badge.style.background = '#0284c7';
        }
      }
    }

    function setRepeatMode(mode) {
      updateRepeatModeUI(mode);
      fetch('/repeat_mode?mode=' + encodeURIComponent(mode), {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'mode=' + encodeURIComponent(mode)
      })
        .then(r => r.json())
        .then(data => {
          if (data && data.repeatMode) updateRepeatModeUI(data.repeatMode);
          const msg = mode === 'loop_one'
            ? '🔂 Repeat Mode: Continuously Repeat Single Video / YouTube'
            : (mode === 'loop_all' ? '🔁 Repeat Mode: Continue Play ALL Videos / Queue' : '1️⃣ Repeat Mode: Play Once');
          showAlert(msg, true);
        })
        .catch(() => showAlert('❌ Could not update repeat mode.', false));
    }

    function playAllSavedMedia() {
      showAlert('🔁 Starting continuous Play All on school screen...', true);
      fetch('/play_all_shared', { method: 'POST' })
        .then(r => r.json())
        .then(data => {
          if (data && data.success) {
            updateRepeatModeUI('loop_all');
            showAlert('🔁 Playing ALL ' + data.count + ' saved media files continuously!', true);
            setTimeout(() => pollPlaybackSync(true), 700);
          } else {
            showAlert('⚠️ ' + ((data && data.error) || 'No saved media files to play'), false);
          }
        })
        .catch(() => showAlert('❌ Network error starting Play All.', false));
    }

    function escapeHtmlSafe(str) {
      return String(str || '')
        .replace(/&/g, '&amp;')
        .replace(/</g, '&lt;')
        .replace(/>/g, '&gt;')
        .replace(/""/g, '&quot;')
        .replace(/'/g, '&#39;');
    }

    function renderYouTubeQueue(data) {
      const container = document.getElementById('ytQueueContainer');
      if (!container) return;
      const items = (data && data.items) ? data.items : [];
      if (data && data.repeatMode) updateRepeatModeUI(data.repeatMode);
      if (items.length === 0) {
        container.innerHTML = '<div style=""font-size:11px; color:#64748b; text-align:center; padding:6px 0;"">Queue empty. Paste links and tap ➕ Add to Queue to play multiple YouTube videos continuously.</div>';
        return;
      }
      let html = '';
      items.forEach((it, idx) => {
        const isRestr = !!it.restricted;
        const bg = it.active ? '#1e3a5f' : (isRestr ? '#271a0c' : '#0f172a');
        const brd = it.active ? '#38bdf8' : (isRestr ? '#d97706' : '#334155');
        const rawTitle = (it.label && it.label.trim()) ? it.label.trim() : ('YouTube (' + it.id + ')');
        const safeTitle = escapeHtmlSafe(rawTitle);
        const safeId = escapeHtmlSafe(it.id);
        const thumbUrl = 'https://i.ytimg.com/vi/' + encodeURIComponent(it.id) + '/default.jpg';
        html += '<div style=""display:flex; align-items:center; justify-content:space-between; gap:8px; background:' + bg + '; border:1px solid ' + brd + '; border-radius:8px; padding:7px 9px;"">';
        html += '<img src=""' + thumbUrl + '"" alt="""" onerror=""this.style.display=\'none\'"" style=""width:48px; height:28px; object-fit:cover; border-radius:5px; flex-shrink:0; background:#020617; border:1px solid #334155;' + (isRestr ? ' opacity:0.65;' : '') + '"">';
        html += '<div style=""flex:1; min-width:0; text-align:left;"">';
        html += '<div title=""' + safeTitle + '"" style=""font-size:11.5px; font-weight:600; color:' + (isRestr ? '#fde68a' : '#f1f5f9') + '; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;"">' + (idx + 1) + '. ' + (it.active ? '▶ ' : '') + safeTitle + '</div>';
        if (isRestr) {
          html += '<div style=""font-size:9.5px; color:#fbbf24; font-weight:700; margin-top:1px;"">⚠️ Embed Restricted &bull; Auto-Skipped (Use 🌐 Browser)</div>';
        } else {
          html += '<div style=""font-size:9.5px; color:#94a3b8; margin-top:1px;"">📺 ' + safeId + '</div>';
        }
        html += '</div>';
        html += '<div style=""display:flex; gap:5px; flex-shrink:0;"">';
        if (isRestr) {
          html += '<button type=""button"" onclick=""playYouTubeQueueInBrowser(' + idx + ')"" title=""Open directly in PC Browser (bypasses embed restriction)"" style=""background:#d97706; color:white; border:none; border-radius:6px; padding:4px 8px; font-size:10.5px; font-weight:bold; cursor:pointer;"">🌐 Browser</button>';
        } else {
          html += '<button type=""button"" onclick=""playYouTubeQueueIndex(' + idx + ')"" style=""background:#0284c7; color:white; border:none; border-radius:6px; padding:4px 8px; font-size:10.5px; font-weight:bold; cursor:pointer;"">▶ Play</button>';
        }
        html += '<button type=""button"" onclick=""removeYouTubeQueueIndex(' + idx + ')"" style=""background:#475569; color:#fda4af; border:none; border-radius:6px; padding:4px 7px; font-size:10.5px; cursor:pointer;"">✕</button>';
        html += '</div></div>';
      });
      container.innerHTML = html;
    }

    function playYouTubeQueueInBrowser(idx) {
      fetch('/youtube_queue?op=play_browser&index=' + idx, { method: 'POST' })
        .then(r => r.json())
        .then(data => {
          renderYouTubeQueue(data);
          showAlert('🌐 Opening embed-restricted video #' + (idx + 1) + ' directly in PC Browser!', true);
        })
        .catch(() => showAlert('❌ Could not open video in PC Browser.', false));
    }

    function loadYouTubeQueue() {
      fetch('/youtube_queue?op=list&t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(renderYouTubeQueue)
        .catch(() => {});
    }

    function addYouTubeToQueue() {
      const ytInput = document.getElementById('ytUrl');
      const url = (ytInput ? ytInput.value : '').trim();
      if (!url) {
        alert('Please paste a YouTube video or playlist URL first!');
        return;
      }
      const looksLikePlaylist = /[?&]list=/i.test(url);
      showAlert(looksLikePlaylist ? '⏳ Importing all videos from YouTube Playlist into Queue...' : '⏳ Fetching YouTube video title & adding to queue...', true);
      fetch('/youtube_queue?op=add&url=' + encodeURIComponent(url), { method: 'POST' })
        .then(r => r.json())
        .then(data => {
          renderYouTubeQueue(data);
          if (data && data.error) {
            showAlert('⚠️ ' + data.error, false);
            return;
          }
          if (ytInput) ytInput.value = '';
          if (data && data.addedCount && data.addedCount > 1) {
            const rc = data.restrictedCount || 0;
            showAlert(rc > 0
              ? ('📋 Imported ' + data.addedCount + ' playlist videos (' + rc + ' embed-restricted marked & auto-skipped; tap 🌐 Browser to play them).')
              : ('📋 Imported ' + data.addedCount + ' videos from YouTube Playlist into Queue!'), true);
            if (data.addedCount > 30) {
              setTimeout(loadYouTubeQueue, 3500);
              setTimeout(loadYouTubeQueue, 8000);
            }
          } else {
            const addedItem = (data && data.items && data.items.length > 0) ? data.items[data.items.length - 1] : null;
            const addedTitle = (addedItem && addedItem.label) ? addedItem.label : 'YouTube video';
            if (addedItem && addedItem.restricted) {
              showAlert('⚠️ Added ""' + addedTitle + '"" (Embed Restricted — will auto-skip in queue; tap 🌐 Browser to play on PC).', true);
            } else {
              showAlert('📋 Added to Queue: ' + addedTitle, true);
            }
          }
        })
        .catch(() => showAlert('❌ Could not add to YouTube queue.', false));
    }

    function playYouTubeQueueIndex(idx) {
      fetch('/youtube_queue?op=play_index&index=' + idx, { method: 'POST' })
        .then(r => r.json())
        .then(data => {
          renderYouTubeQueue(data);
          showAlert('📺 Playing queued YouTube video #' + (idx + 1), true);
          setTimeout(() => pollPlaybackSync(true), 700);
        })
        .catch(() => {});
    }

    function removeYouTubeQueueIndex(idx) {
      fetch('/youtube_queue?op=remove&index=' + idx, { method: 'POST' })
        .then(r => r.json())
        .then(renderYouTubeQueue)
        .catch(() => {});
    }

    function clearYouTubeQueue() {
      fetch('/youtube_queue?op=clear', { method: 'POST' })
        .then(r => r.json())
        .then(data => {
          renderYouTubeQueue(data);
          showAlert('🗑️ YouTube queue cleared.', true);
        })
        .catch(() => {});
    }

    function playAllYouTubeQueue() {
      fetch('/youtube_queue?op=play_all', { method: 'POST' })
        .then(r => r.json())
        .then(data => {
          renderYouTubeQueue(data);
          if (data && data.error) {
            showAlert('⚠️ ' + data.error, false);
          } else if (data && data.items && data.items.length > 0) {
            updateRepeatModeUI('loop_all');
            const playable = data.items.filter(x => !x.restricted).length;
            const skipped = data.items.length - playable;
            showAlert('🔁 Playing ' + playable + ' playable YouTube videos continuously' + (skipped > 0 ? (' (' + skipped + ' restricted auto-skipped)') : '') + '!', true);
            setTimeout(() => pollPlaybackSync(true), 700);
          } else {
            showAlert('⚠️ Add at least 1 YouTube link to the Queue first.', false);
          }
        })
        .catch(() => showAlert('❌ Could not start YouTube Queue.', false));
    }

    // =========================================================================
    // TWO-WAY LIVE SYNCED VIDEO & YOUTUBE VIEWER (PC SCREEN <-> MOBILE PHONE)
    // =========================================================================
    let syncLivePreviewEnabled = true;
    let syncPhoneMuted = true;
    let syncActiveType = 'none';
    let syncActiveId = '';
    let syncRemotePlaying = false;
    let syncRemoteDuration = 0;
    let syncLastExpectedPos = 0;
    let syncIsDraggingSeek = false;
    let syncLocalActionHoldUntil = 0;
    let syncYtApiLoaded = false;
    let syncYtApiReady = false;
    let syncYtPlayer = null;
    let syncYtPlayerReady = false;
    let ytCaptionsState = false;
    let syncPendingYtId = null;

    function applyConsoleYtCaptions(enabled) {
      if (!syncYtPlayer || !syncYtPlayerReady) return;
      try {
        if (!enabled) {
          if (typeof syncYtPlayer.unloadModule === 'function') {
            try { syncYtPlayer.unloadModule('captions'); } catch (e) {}
            try { syncYtPlayer.unloadModule('cc'); } catch (e) {}
          }
          if (typeof syncYtPlayer.setOption === 'function') {
            try { syncYtPlayer.setOption('captions', 'track', {}); } catch (e) {}
            try { syncYtPlayer.setOption('cc', 'track', {}); } catch (e) {}
          }
        } else {
          if (typeof syncYtPlayer.loadModule === 'function') {
            try { syncYtPlayer.loadModule('captions'); } catch (e) {}
            try { syncYtPlayer.loadModule('cc'); } catch (e) {}
          }
          setTimeout(() => {
            try {
              const tracks = (syncYtPlayer.getOption && (syncYtPlayer.getOption('captions', 'tracklist') || syncYtPlayer.getOption('cc', 'tracklist'))) || null;
              if (tracks && tracks.length > 0 && syncYtPlayer.setOption) syncYtPlayer.setOption('captions', 'track', tracks[0]);
            } catch (e) {}
          }, 250);
        }
      } catch (e) {}
    }

    function updateYouTubeCaptionsUI(enabled) {
      const changed = (ytCaptionsState !== !!enabled);
      ytCaptionsState = !!enabled;
      const bSync = document.getElementById('btnSyncCc');
      const bCard = document.getElementById('btnYtCaptionsToggle');
      if (bSync) {
        bSync.className = ytCaptionsState ? 'btn btn-emerald' : 'btn btn-slate';
        bSync.innerText = ytCaptionsState ? '💬 CC: ON' : '💬 CC: OFF';
      }
      if (bCard) {
        bCard.className = ytCaptionsState ? 'btn btn-emerald' : 'btn btn-slate';
        bCard.innerText = ytCaptionsState ? '💬 Subtitles (CC): ON' : '💬 Subtitles (CC): OFF';
      }
      if (changed) applyConsoleYtCaptions(ytCaptionsState);
    }

    function toggleYouTubeCaptions() {
      const next = !ytCaptionsState;
      updateYouTubeCaptionsUI(next);
      fetch('/youtube_captions?enabled=' + (next ? '1' : '0'), {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'enabled=' + (next ? '1' : '0')
      })
        .then(r => r.json())
        .then(data => {
          if (data && typeof data.captions === 'boolean') updateYouTubeCaptionsUI(data.captions);
          showAlert(next ? '💬 YouTube Subtitles (CC) turned ON on all screens!' : '💬 YouTube Subtitles (CC) turned OFF on all screens!', true);
        })
        .catch(() => showAlert('❌ Could not update YouTube Subtitles setting.', false));
    }
    let syncPollTimer = null;
    let syncConsecutiveNoneCount = 0;

    function formatTimeMMSS(sec) {
      if (!sec || isNaN(sec) || sec < 0) return '00:00';
      const sTotal = Math.floor(sec);
      const m = Math.floor(sTotal / 60);
      const s = sTotal % 60;
      return (m < 10 ? '0' + m : '' + m) + ':' + (s < 10 ? '0' + s : '' + s);
    }

    function ensureYouTubeIframeApi() {
      if (syncYtApiLoaded) return;
      syncYtApiLoaded = true;
      window.onYouTubeIframeAPIReady = function() {
        syncYtApiReady = true;
        if (syncPendingYtId && syncActiveType === 'youtube' && syncLivePreviewEnabled) {
          initOrLoadSyncYouTube(syncPendingYtId, syncLastExpectedPos, syncRemotePlaying);
        }
      };
      const tag = document.createElement('script');
      tag.src = 'https://www.youtube.com/iframe_api';
      document.head.appendChild(tag);
    }

    function initOrLoadSyncYouTube(videoId, startPos, shouldPlay) {
      syncPendingYtId = videoId;
      ensureYouTubeIframeApi();
      if (!syncYtApiReady || typeof YT === 'undefined' || !YT.Player) return;

      if (!syncYtPlayer) {
        syncYtPlayerReady = false;
        syncYtPlayer = new YT.Player('syncYtPlayer', {
          width: '100%',
          height: '100%',
          videoId: videoId,
          playerVars: {
            autoplay: shouldPlay ? 1 : 0,
            controls: 0,
            modestbranding: 1,
            rel: 0,
            cc_load_policy: ytCaptionsState ? 1 : 0,
            playsinline: 1,
            mute: syncPhoneMuted ? 1 : 0,
            start: Math.floor(Math.max(0, startPos || 0))
          },
          events: {
            onReady: function(ev) {
              syncYtPlayerReady = true;
              try {
                if (syncPhoneMuted) ev.target.mute();
                else ev.target.unMute();
                applyConsoleYtCaptions(ytCaptionsState);
                if (startPos > 1) ev.target.seekTo(startPos, true);
                if (shouldPlay) ev.target.playVideo();
                else ev.target.pauseVideo();
              } catch (e) {}
            },
            onStateChange: function(ev) {
              const overlay = document.getElementById('syncTapOverlay');
              if (ev.data === 1) {
                if (overlay) overlay.style.display = 'none';
                applyConsoleYtCaptions(ytCaptionsState);
                setTimeout(() => applyConsoleYtCaptions(ytCaptionsState), 400);
              }
            }
          }
        });
      } else if (syncYtPlayerReady) {
        try {
          if (syncPhoneMuted) syncYtPlayer.mute();
          else syncYtPlayer.unMute();
          syncYtPlayer.loadVideoById({ videoId: videoId, startSeconds: Math.max(0, startPos || 0) });
          setTimeout(() => applyConsoleYtCaptions(ytCaptionsState), 450);
          if (!shouldPlay) {
            setTimeout(() => { try { syncYtPlayer.pauseVideo(); } catch (e) {} }, 350);
          }
        } catch (e) {}
      }
    }

    function stopAndHideSyncPlayers() {
      const vidEl = document.getElementById('syncHtmlVideo');
      const ytWrap = document.getElementById('syncYtWrap');
      const overlay = document.getElementById('syncTapOverlay');
      if (vidEl) {
        try { vidEl.pause(); } catch (e) {}
        vidEl.removeAttribute('src');
        try { vidEl.load(); } catch (e) {}
        vidEl.style.display = 'none';
      }
      if (syncYtPlayer && syncYtPlayerReady) {
        try { syncYtPlayer.pauseVideo(); } catch (e) {}
      }
      if (ytWrap) ytWrap.style.display = 'none';
      if (overlay) overlay.style.display = 'none';
    }

    function toggleLivePreviewEnabled() {
      syncLivePreviewEnabled = !syncLivePreviewEnabled;
      const stage = document.getElementById('syncVideoStage');
      const btn = document.getElementById('btnToggleLivePreview');
      if (stage) stage.style.display = syncLivePreviewEnabled ? 'block' : 'none';
      if (btn) btn.innerText = syncLivePreviewEnabled ? '👁️ Hide Video' : '📺 Show Live Video';
      if (!syncLivePreviewEnabled) {
        stopAndHideSyncPlayers();
      } else {
        // Force fresh reload of active stream
        syncActiveId = '';
        pollPlaybackSync();
      }
    }

    function toggleSyncPhoneAudio() {
      syncPhoneMuted = !syncPhoneMuted;
      const btn = document.getElementById('btnSyncMute');
      const vidEl = document.getElementById('syncHtmlVideo');
      if (vidEl) vidEl.muted = syncPhoneMuted;
      if (syncYtPlayer && syncYtPlayerReady) {
        try {
          if (syncPhoneMuted) syncYtPlayer.mute();
          else syncYtPlayer.unMute();
        } catch (e) {}
      }
      if (btn) {
        btn.className = syncPhoneMuted ? 'btn btn-slate' : 'btn btn-emerald';
        btn.innerText = syncPhoneMuted
          ? '🔇 Local Audio: MUTED'
          : '🔊 Local Audio: ON';
      }
    }

    // --- FULLSCREEN PREVIEW (MOBILE & PC) + PC-ONLY MULTI-DISPLAY SELECTOR ---
    let detectedPcScreens = [];
    let detectedScreenDetails = null;
    let dedicatedDisplayPopup = null;
    let cachedLiveDisplayHtml = null;

    function isDesktopClient() {
      return !/Android|iPhone|iPad|iPod|Mobile/i.test(navigator.userAgent || '');
    }

    function initPcMultiDisplayUI() {
      const panel = document.getElementById('pcMultiDisplayPanel');
      if (!panel) return;
      if (isDesktopClient()) {
        panel.style.display = 'block';
        // Pre-fetch /live_display HTML so 1-click fullscreen on Display 2 executes synchronously inside the user's click gesture!
        fetch('/live_display')
          .then(r => r.text())
          .then(html => { cachedLiveDisplayHtml = html; })
          .catch(() => {});
        const hint = document.getElementById('pcDisplayHint');
        if (hint && window.location.protocol === 'http:' && serverHttpsAvailable) {
          hint.innerText = 'On 2+ monitors: select Display 2 so the synced video opens fullscreen on Display 2 while THIS console stays visible on Display 1. (Use HTTPS :' + serverHttpsPort + ' for auto-detect.)';
        }
      } else {
        panel.style.display = 'none';
      }
    }

    function onSyncFullscreenButtonClick() {
      if (isDesktopClient()) {
        const b = getSelectedDisplayBounds();
        if (!b.isCurrent) {
          // Selected another monitor -> keep THIS console visible on Display 1 and open fullscreen on Display 2!
          openDedicatedDisplayWindow();
          return;
        }
      }
      // Single monitor or Current Screen selected -> fullscreen right here
      toggleSyncPreviewFullscreen();
    }

    function toggleSyncPreviewFullscreen() {
      const stage = document.getElementById('syncVideoStage');
      const vidEl = document.getElementById('syncHtmlVideo');
      if (!stage) return;

      if (document.fullscreenElement || document.webkitFullscreenElement) {
        const exitFn = document.exitFullscreen || document.webkitExitFullscreen;
        if (exitFn) { try { exitFn.call(document); } catch (e) {} }
        return;
      }

      // iOS Safari fallback for HTML5 <video>
      if (syncActiveType === 'video' && vidEl && !stage.requestFullscreen && !stage.webkitRequestFullscreen && typeof vidEl.webkitEnterFullscreen === 'function') {
        try { vidEl.webkitEnterFullscreen(); return; } catch (e) {}
      }

      const reqFn = stage.requestFullscreen || stage.webkitRequestFullscreen || stage.msRequestFullscreen;
      if (reqFn) {
        try {
          const pr = reqFn.call(stage);
          if (pr && pr.catch) pr.catch(() => {});
        } catch (e) {}
      } else {
        showAlert('⚠️ Fullscreen API not supported on this browser.', false);
      }
    }

    async function detectPcDisplays() {
      if (!isDesktopClient()) return;
      const sel = document.getElementById('pcDisplaySelect');
      const hint = document.getElementById('pcDisplayHint');
      if (typeof window.getScreenDetails === 'function') {
        try {
          const details = await window.getScreenDetails();
          detectedScreenDetails = details;
          detectedPcScreens = details.screens || [];
          if (detectedPcScreens.length > 0 && sel) {
            sel.innerHTML = '';
            detectedPcScreens.forEach((sc, idx) => {
              const opt = document.createElement('option');
              opt.value = 'idx:' + idx;
              const isHere = details.currentScreen ? (sc === details.currentScreen) : sc.isPrimary;
              const tag = isHere ? 'Current Console Screen' : (sc.isPrimary ? 'Primary Screen' : 'External / Projector');
              const lbl = sc.label ? (' — ' + sc.label) : '';
              opt.text = '🖥️ Display ' + (idx + 1) + ' (' + tag + lbl + ' • ' + sc.width + '×' + sc.height + ')';
              if (!isHere) opt.selected = true;
              sel.appendChild(opt);
            });
            if (hint) {
              hint.innerText = detectedPcScreens.length > 1
                ? ('✅ Detected ' + detectedPcScreens.length + ' displays! Selecting another display keeps this console open here while opening fullscreen on the other screen.')
                : '✅ Detected 1 display. Clicking Fullscreen will fill this screen cleanly.';
            }
            showAlert('✅ Detected ' + detectedPcScreens.length + ' connected display(s)!', true);
            return;
          }
        } catch (e) {
          if (hint) hint.innerText = '⚠️ Display permission denied or blocked. You can still use Display 2 (Right/Left) below or allow Window Management permission.';
          showAlert('⚠️ Could not auto-detect screens — use Display 2 (Right/Left) option.', false);
          return;
        }
      }
      // Fallback when on HTTP or browser without getScreenDetails
      if (window.location.protocol === 'http:' && serverHttpsAvailable) {
        if (hint) hint.innerText = '💡 Automatic display detection needs HTTPS. Switch to HTTPS (:' + serverHttpsPort + ') OR use Display 2 (Right/Left) directly right now.';
        showAlert('💡 Use Display 2 (Right/Left) now, or open HTTPS for auto-detection.', true);
      } else {
        showAlert('💡 Select Display 2 (Right/Left) to open fullscreen on your second monitor while keeping controls here.', true);
      }
    }

    function getSelectedDisplayBounds() {
      const sel = document.getElementById('pcDisplaySelect');
      const val = sel ? sel.value : 'current';
      if (val.indexOf('idx:') === 0) {
        const idx = parseInt(val.substring(4), 10);
        if (!isNaN(idx) && detectedPcScreens[idx]) {
          const s = detectedPcScreens[idx];
          const isHere = (detectedScreenDetails && detectedScreenDetails.currentScreen)
            ? (s === detectedScreenDetails.currentScreen)
            : (s.isPrimary && detectedPcScreens.length === 1);
          return { screenObj: s, left: s.availLeft, top: s.availTop, width: s.availWidth, height: s.availHeight, isCurrent: isHere };
        }
      }
      const sw = window.screen.availWidth || window.screen.width || 1280;
      const sh = window.screen.availHeight || window.screen.height || 720;
      const sl = window.screen.availLeft || 0;
      const st = window.screen.availTop || 0;
      if (val === 'right') return { screenObj: null, left: sl + sw, top: st, width: sw, height: sh, isCurrent: false };
      if (val === 'left') return { screenObj: null, left: sl - sw, top: st, width: sw, height: sh, isCurrent: false };
      return { screenObj: null, left: sl, top: st, width: sw, height: sh, isCurrent: true };
    }

    function openFullscreenOnSelectedDisplay() {
      if (!isDesktopClient()) {
        toggleSyncPreviewFullscreen();
        return;
      }
      const b = getSelectedDisplayBounds();
      if (b.isCurrent) {
        if (syncActiveType === 'none') {
          openDedicatedDisplayWindow();
          return;
        }
        // Same / single monitor with active video: fullscreen right here
        toggleSyncPreviewFullscreen();
        return;
      }
      // Different monitor (Display 2 / Projector): NEVER move or hide this console!
      // Open a dedicated synced fullscreen window on the selected external display so this console stays visible on Display 1.
      openDedicatedDisplayWindow();
    }

    function openDedicatedDisplayWindow() {
      if (!isDesktopClient()) {
        toggleSyncPreviewFullscreen();
        return;
      }
      const b = getSelectedDisplayBounds();
      const features = 'popup=yes,menubar=no,toolbar=no,location=no,status=no,left=' + Math.round(b.left) + ',top=' + Math.round(b.top) + ',width=' + Math.round(b.width) + ',height=' + Math.round(b.height);
      dedicatedDisplayPopup = window.open('/live_display', 'SchoolBellLiveDisplay', features);
      if (!dedicatedDisplayPopup) {
        showAlert('⚠️ Pop-up blocked! Please allow pop-ups for this page to open Display 2.', false);
        return;
      }
      try {
        if (b.screenObj) dedicatedDisplayPopup.__targetScreen = b.screenObj;
        dedicatedDisplayPopup.moveTo(Math.round(b.left), Math.round(b.top));
        dedicatedDisplayPopup.resizeTo(Math.round(b.width), Math.round(b.height));
      } catch (e) {}
      showAlert('📺 Opened on Display 2! Click it once (or press F11) for borderless fullscreen — or use the .bat Launcher for instant 0-click fullscreen.', true);
    }

    function downloadDisplayLauncher() {
      if (!isDesktopClient()) return;
      const b = getSelectedDisplayBounds();
      const px = Math.round(b.left + 40);
      const py = Math.round(b.top + 40);
      const pw = Math.round(b.width || 1920);
      const ph = Math.round(b.height || 1080);
      const url = '/download_display_launcher?x=' + px + '&y=' + py + '&w=' + pw + '&h=' + ph;
      window.location.href = url;
      showAlert('⬇️ Downloaded SchoolBell_Display2_Fullscreen.bat! Double-click it on this PC to open true borderless fullscreen on the selected monitor.', true);
    }

    document.addEventListener('fullscreenchange', () => {
      const btn = document.getElementById('btnSyncFullscreen');
      if (btn) btn.innerText = document.fullscreenElement ? '🗗 Exit Fullscreen' : '⛶ Fullscreen';
    });

    function unlockMobileSyncPlayback() {
      const overlay = document.getElementById('syncTapOverlay');
      if (overlay) overlay.style.display = 'none';
      if (syncActiveType === 'video') {
        const vidEl = document.getElementById('syncHtmlVideo');
        if (vidEl) {
          vidEl.muted = syncPhoneMuted;
          vidEl.play().catch(() => {});
        }
      } else if (syncActiveType === 'youtube' && syncYtPlayer && syncYtPlayerReady) {
        try {
          if (syncPhoneMuted) syncYtPlayer.mute();
          else syncYtPlayer.unMute();
          syncYtPlayer.playVideo();
        } catch (e) {}
      }
    }

    function onSyncSeekInput(val) {
      syncIsDraggingSeek = true;
      const targetSec = parseFloat(val) || 0;
      const curEl = document.getElementById('syncCurTime');
      if (curEl) curEl.innerText = formatTimeMMSS(targetSec);
    }

    function onSyncSeekCommit(val) {
      syncIsDraggingSeek = false;
      const targetSec = Math.max(0, parseFloat(val) || 0);
      sendSyncSeek(targetSec);
    }

    function sendSyncSeek(targetSec) {
      if (syncRemoteDuration > 0 && targetSec > syncRemoteDuration) {
        targetSec = Math.max(0, syncRemoteDuration - 0.5);
      }
      targetSec = Math.max(0, targetSec);
      syncLocalActionHoldUntil = Date.now() + 2600;
      syncLastExpectedPos = targetSec;

      const curEl = document.getElementById('syncCurTime');
      const sliderEl = document.getElementById('syncSeekSlider');
      if (curEl) curEl.innerText = formatTimeMMSS(targetSec);
      if (sliderEl) sliderEl.value = targetSec.toFixed(1);

      // Immediately move phone player so UI feels instant
      if (syncActiveType === 'video') {
        const vidEl = document.getElementById('syncHtmlVideo');
        if (vidEl && !isNaN(vidEl.duration)) {
          try { vidEl.currentTime = targetSec; } catch (e) {}
        }
      } else if (syncActiveType === 'youtube' && syncYtPlayer && syncYtPlayerReady) {
        try { syncYtPlayer.seekTo(targetSec, true); } catch (e) {}
      }

      // Tell PC screen to seek to the exact same timestamp
      fetch('/seek?pos=' + encodeURIComponent(targetSec.toFixed(2)), {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: 'pos=' + encodeURIComponent(targetSec.toFixed(2))
      }).catch(() => {});
    }

    function syncSkipSeconds(delta) {
      let basePos = syncLastExpectedPos || 0;
      // If user is not already mid-skip, read current live position from player
      if (Date.now() >= syncLocalActionHoldUntil) {
        if (syncActiveType === 'video') {
          const vidEl = document.getElementById('syncHtmlVideo');
          if (vidEl && !isNaN(vidEl.currentTime)) basePos = vidEl.currentTime;
        } else if (syncActiveType === 'youtube' && syncYtPlayer && syncYtPlayerReady && typeof syncYtPlayer.getCurrentTime === 'function') {
          try { basePos = syncYtPlayer.getCurrentTime() || basePos; } catch (e) {}
        }
      }
      sendSyncSeek(Math.max(0, basePos + delta));
    }

    function syncTogglePlayPause() {
      syncLocalActionHoldUntil = Date.now() + 1600;
      const nextPlay = !syncRemotePlaying;
      syncRemotePlaying = nextPlay;
      const btn = document.getElementById('btnSyncPlayPause');
      if (btn) {
        btn.innerText = nextPlay ? '⏸ Pause' : '▶ Play';
        btn.className = nextPlay ? 'btn btn-emerald' : 'btn btn-amber';
      }
      if (syncActiveType === 'video') {
        const vidEl = document.getElementById('syncHtmlVideo');
        if (vidEl) {
          if (nextPlay) vidEl.play().catch(() => {});
          else vidEl.pause();
        }
      } else if (syncActiveType === 'youtube' && syncYtPlayer && syncYtPlayerReady) {
        try {
          if (nextPlay) syncYtPlayer.playVideo();
          else syncYtPlayer.pauseVideo();
        } catch (e) {}
      }
      sendAction(nextPlay ? 'resume' : 'pause');
    }

    function forceResyncNow() {
      syncLocalActionHoldUntil = 0;
      pollPlaybackSync(true);
      showAlert('🔄 Re-synced phone viewer with PC screen!', true);
    }

    function applyRemotePlaybackState(st, forceSeek) {
      const card = document.getElementById('liveSyncCard');
      if (!card || !st) return;

      if (st && typeof st.captions === 'boolean') {
        updateYouTubeCaptionsUI(st.captions);
      }
      const mediaType = st.mediaType || 'none';
      const mediaId = st.mediaId || '';

      if (mediaType === 'none' || !mediaId) {
        syncConsecutiveNoneCount++;
        if (syncActiveType !== 'none' && syncConsecutiveNoneCount < 2) {
          return; // Debounce brief loop/track-switch transition so mobile preview never flickers/reopens
        }
        if (syncActiveType !== 'none') {
          stopAndHideSyncPlayers();
          syncActiveType = 'none';
          syncActiveId = '';
          syncRemotePlaying = false;
        }
        card.style.display = 'none';
        return;
      }
      syncConsecutiveNoneCount = 0;

      card.style.display = 'block';

      const nowLocalHold = Date.now() < syncLocalActionHoldUntil;
      const elapsedSec = (st.isPlaying && st.serverNow && st.updatedAt)
        ? Math.max(0, (st.serverNow - st.updatedAt) / 1000.0)
        : 0;
      const expectedPos = Math.max(0, (st.position || 0) + elapsedSec);
      const dur = st.duration || 0;

      syncRemoteDuration = dur;
      if (!nowLocalHold) {
        syncRemotePlaying = !!st.isPlaying;
        syncLastExpectedPos = expectedPos;
      }

      // Update header title, status badge, timeline & play/pause button
      const titleEl = document.getElementById('syncMediaTitle');
      const badgeEl = document.getElementById('syncStatusBadge');
      const curEl = document.getElementById('syncCurTime');
      const durEl = document.getElementById('syncDurTime');
      const sliderEl = document.getElementById('syncSeekSlider');
      const btnPP = document.getElementById('btnSyncPlayPause');

      if (titleEl) titleEl.innerText = (mediaType === 'youtube' ? '📺 ' : '🎥 ') + (st.title || mediaId);
      if (badgeEl) {
        badgeEl.innerText = st.isPlaying ? '● LIVE SYNCED' : '⏸ PAUSED ON PC';
        badgeEl.style.background = st.isPlaying ? '#059669' : '#d97706';
      }
      if (!nowLocalHold && btnPP) {
        btnPP.innerText = st.isPlaying ? '⏸ Pause' : '▶ Play';
        btnPP.className = st.isPlaying ? 'btn btn-emerald' : 'btn btn-amber';
      }
      if (!syncIsDraggingSeek && !nowLocalHold) {
        if (curEl) curEl.innerText = formatTimeMMSS(expectedPos);
        if (durEl) durEl.innerText = formatTimeMMSS(dur);
        if (sliderEl && dur > 0) {
          sliderEl.max = dur.toFixed(1);
          sliderEl.value = Math.min(dur, expectedPos).toFixed(1);
        }
      }

      if (!syncLivePreviewEnabled) {
        syncActiveType = mediaType;
        syncActiveId = mediaId;
        return;
      }

      const stage = document.getElementById('syncVideoStage');
      if (stage) stage.style.display = 'block';

      const mediaChanged = (mediaType !== syncActiveType) || (mediaId !== syncActiveId);
      syncActiveType = mediaType;
      syncActiveId = mediaId;

      const vidEl = document.getElementById('syncHtmlVideo');
      const ytWrap = document.getElementById('syncYtWrap');
      const overlay = document.getElementById('syncTapOverlay');

      if (mediaType === 'video' && st.streamUrl) {
        if (ytWrap) ytWrap.style.display = 'none';
        if (syncYtPlayer && syncYtPlayerReady) {
          try { syncYtPlayer.pauseVideo(); } catch (e) {}
        }
        if (vidEl) {
          vidEl.style.display = 'block';
          vidEl.muted = syncPhoneMuted;
          if (mediaChanged) {
            vidEl.src = st.streamUrl;
            vidEl.load();
            vidEl.onloadedmetadata = function() {
              try {
                if (expectedPos > 0.5 && (!vidEl.duration || expectedPos < vidEl.duration)) {
                  vidEl.currentTime = expectedPos;
                }
                if (st.isPlaying) {
                  const pr = vidEl.play();
                  if (pr && pr.catch) {
                    pr.catch(() => { if (overlay) overlay.style.display = 'flex'; });
                  }
                }
              } catch (e) {}
            };
          } else if (!nowLocalHold) {
            // Seek first if ended or drifted (> 1.8s), only once media has enough data (readyState >= 2) so buffering isn't interrupted
            if (!isNaN(vidEl.currentTime) && vidEl.readyState >= 2) {
              const drift = Math.abs(vidEl.currentTime - expectedPos);
              if (forceSeek || vidEl.ended || drift > 1.8) {
                try { vidEl.currentTime = expectedPos; } catch (e) {}
              }
            }
            if (st.isPlaying && (vidEl.paused || vidEl.ended) && vidEl.readyState >= 2) {
              const pr = vidEl.play();
              if (pr && pr.catch) {
                pr.catch(() => { if (overlay) overlay.style.display = 'flex'; });
              }
            } else if (!st.isPlaying && !vidEl.paused) {
              vidEl.pause();
            }
          }
        }
      } else if (mediaType === 'youtube') {
        if (vidEl) {
          try { vidEl.pause(); } catch (e) {}
          vidEl.style.display = 'none';
        }
        if (ytWrap) ytWrap.style.display = 'block';
        if (mediaChanged) {
          initOrLoadSyncYouTube(mediaId, expectedPos, !!st.isPlaying);
        } else if (!nowLocalHold && syncYtPlayer && syncYtPlayerReady) {
          try {
            const pState = typeof syncYtPlayer.getPlayerState === 'function' ? syncYtPlayer.getPlayerState() : -1;
            const curT = typeof syncYtPlayer.getCurrentTime === 'function' ? (syncYtPlayer.getCurrentTime() || 0) : 0;
            if (pState === 0 && st.isPlaying) {
              syncYtPlayer.loadVideoById({ videoId: mediaId, startSeconds: Math.max(0, expectedPos) });
            } else {
              const drift = Math.abs(curT - expectedPos);
              if (forceSeek || drift > 1.8) {
                syncYtPlayer.seekTo(expectedPos, true);
              }
              if (st.isPlaying && pState !== 1 && pState !== 3) {
                syncYtPlayer.playVideo();
              } else if (!st.isPlaying && pState === 1) {
                syncYtPlayer.pauseVideo();
              }
            }
          } catch (e) {}
        }
      }
    }

    // =========================================================================
    // STAGE / PROJECTOR IDLE STANDBY SCREEN CONTROLS
    // =========================================================================
    let currentStandbyCfg = null;
    let lastConsoleStandbyVer = -1;
    const standbyFileInput = document.getElementById('standbyFileInput');
    if (standbyFileInput) {
      standbyFileInput.addEventListener('change', function() {
        const lbl = document.getElementById('standbyFileChosen');
        if (!lbl) return;
        if (this.files && this.files.length > 0) {
          const f = this.files[0];
          lbl.innerText = '✅ Selected: ' + f.name + ' (' + (f.size / 1048576).toFixed(2) + ' MB)';
          lbl.style.color = '#38bdf8';
        } else {
          lbl.innerText = 'Supports JPG, PNG, WEBP banners & short MP4/WEBM background videos (saved permanently)';
          lbl.style.color = '#94a3b8';
        }
      });
    }

    function renderStandbyCard(cfg) {
      if (!cfg) return;
      currentStandbyCfg = cfg;
      lastConsoleStandbyVer = cfg.version || 0;

      const mode = (cfg.mode || 'default').toLowerCase();
      const badge = document.getElementById('standbyModeBadge');
      const labels = {
        image: ['🖼️ Event Image', '#059669'],
        video: ['🎞️ Loop Video', '#059669'],
        slideshow: ['🎞️ Slideshow', '#7c3aed'],
        black: ['⬛ Stage Blackout', '#1e293b'],
        default: ['📺 Default', '#475569']
      };
      if (badge) {
        const info = labels[mode] || labels.default;
        badge.innerText = info[0];
        badge.style.background = info[1];
      }

      const btnMap = { btnSbImg: 'image', btnSbVid: 'video', btnSbSlide: 'slideshow', btnSbBlack: 'black', btnSbDef: 'default' };
      Object.keys(btnMap).forEach(id => {
        const b = document.getElementById(id);
        if (!b) return;
        const active = (btnMap[id] === mode);
        b.className = active ? (mode === 'black' ? 'btn btn-rose' : 'btn btn-emerald') : 'btn btn-slate';
      });

      const fitSel = document.getElementById('standbyFitSelect');
      if (fitSel && cfg.fit) fitSel.value = cfg.fit;
      const slideSel = document.getElementById('standbySlideSec');
      if (slideSel && cfg.slideSeconds) slideSel.value = String(cfg.slideSeconds);
      const tInp = document.getElementById('standbyTitleInput');
      if (tInp && document.activeElement !== tInp) tInp.value = cfg.overlayTitle || '';
      const sInp = document.getElementById('standbySubInput');
      if (sInp && document.activeElement !== sInp) sInp.value = cfg.overlaySubtitle || '';
      const chkPc = document.getElementById('chkStandbyMainPc');
      if (chkPc) chkPc.checked = !!cfg.showOnMainPc;

      // Update live miniature preview
      const pImg = document.getElementById('standbyPreviewImg');
      const pVid = document.getElementById('standbyPreviewVid');
      const pEmpty = document.getElementById('standbyPreviewEmpty');
      const pOv = document.getElementById('standbyPreviewOverlay');
      const pTitle = document.getElementById('standbyPreviewTitle');
      const pSub = document.getElementById('standbyPreviewSub');
      const fitCss = (cfg.fit === 'contain') ? 'contain' : 'cover';

      if (pImg) { pImg.style.objectFit = fitCss; pImg.style.display = 'none'; }
      if (pVid) { pVid.style.objectFit = fitCss; try { pVid.pause(); } catch (e) {} pVid.style.display = 'none'; }
      if (pEmpty) pEmpty.style.display = 'none';

      const imgFiles = (cfg.files || []).filter(f => f.type === 'image');
      if (mode === 'black') {
        if (pEmpty) { pEmpty.innerText = '⬛ Pure Black Stage Blackout (Projector Dark)'; pEmpty.style.display = 'block'; pEmpty.style.color = '#64748b'; }
      } else if (mode === 'image' && cfg.activeUrl) {
        if (pImg) { pImg.src = cfg.activeUrl + '&v=' + (cfg.version || 1); pImg.style.display = 'block'; }
      } else if (mode === 'video' && cfg.activeUrl) {
        if (pVid) {
          const vUrl = cfg.activeUrl + '&v=' + (cfg.version || 1);
          if (pVid.getAttribute('data-src') !== vUrl) { pVid.setAttribute('data-src', vUrl); pVid.src = vUrl; pVid.load(); }
          pVid.style.display = 'block';
          pVid.play().catch(() => {});
        }
      } else if (mode === 'slideshow' && imgFiles.length > 0) {
        if (pImg) { pImg.src = imgFiles[0].url + '&v=' + (cfg.version || 1); pImg.style.display = 'block'; }
      } else {
        if (pEmpty) {
          pEmpty.innerText = (mode === 'slideshow')
            ? '🎞️ Upload 2+ images below for Slideshow'
            : ((mode === 'image' || mode === 'video') ? '📁 Upload or choose a file below' : '📺 Default Standby — Waiting for Broadcast');
          pEmpty.style.display = 'block';
          pEmpty.style.color = '#94a3b8';
        }
      }

      const hasOv = mode !== 'black' && ((cfg.overlayTitle && cfg.overlayTitle.trim()) || (cfg.overlaySubtitle && cfg.overlaySubtitle.trim()));
      if (pOv) {
        if (hasOv) {
          if (pTitle) pTitle.innerText = cfg.overlayTitle || '';
          if (pSub) pSub.innerText = cfg.overlaySubtitle || '';
          pOv.style.display = 'block';
        } else {
          pOv.style.display = 'none';
        }
      }

      // Render saved standby media library
      const listEl = document.getElementById('standbyFilesContainer');
      if (listEl) {
        const files = cfg.files || [];
        if (files.length === 0) {
          listEl.innerHTML = '<div style=""font-size:11px; color:#64748b; text-align:center; padding:8px 0; background:#0f172a; border-radius:8px; border:1px dashed #334155;"">No standby backdrops yet.<br>Upload an event image or short looping video above.</div>';
        } else {
          let html = '';
          files.forEach(f => {
            const isAct = (cfg.activeFile && cfg.activeFile.toLowerCase() === f.name.toLowerCase() && (mode === 'image' || mode === 'video'));
            const icon = f.type === 'image' ? '🖼️' : '🎞️';
            const enc = encodeURIComponent(f.name).replace(/'/g, '%27');
            const safeName = escapeHtmlSafe(f.name);
            const brd = isAct ? '#10b981' : '#334155';
            html += '<div style=""display:flex; align-items:center; justify-content:space-between; gap:8px; background:#0f172a; border:1px solid ' + brd + '; border-radius:8px; padding:6px 9px;"">' +
              '<div style=""flex:1; min-width:0; text-align:left;"">' +
                '<div style=""font-size:11.5px; font-weight:600; color:#f1f5f9; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;"">' + icon + ' ' + (isAct ? '● ' : '') + safeName + '</div>' +
                '<div style=""font-size:9.5px; color:#94a3b8;"">' + (f.type === 'image' ? 'Image / Slideshow' : 'Loop Video') + ' &bull; ' + f.size + '</div>' +
              '</div>' +
              '<div style=""display:flex; gap:5px; flex-shrink:0;"">' +
                '<button type=""button"" onclick=""useStandbyFile(\'' + enc + '\',\'' + f.type + '\')"" style=""background:#059669; color:#fff; border:none; border-radius:6px; padding:4px 8px; font-size:10.5px; font-weight:700; cursor:pointer;"">▶ Use</button>' +
                '<button type=""button"" onclick=""deleteStandbyFile(\'' + enc + '\')"" style=""background:#334155; color:#fda4af; border:none; border-radius:6px; padding:4px 7px; font-size:10.5px; cursor:pointer;"">🗑️</button>' +
              '</div></div>';
          });
          listEl.innerHTML = html;
        }
      }
    }

    function loadStandbyConfig() {
      fetch('/standby_config?t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(renderStandbyCard)
        .catch(() => {});
    }

    function setStandbyMode(mode) {
      fetch('/standby_set?mode=' + encodeURIComponent(mode), { method: 'POST' })
        .then(r => r.json())
        .then(cfg => {
          renderStandbyCard(cfg);
          const msgMap = {
            image: '🖼️ Projector Standby set to Event Image!',
            video: '🎞️ Projector Standby set to Looping Video!',
            slideshow: '🎞️ Projector Standby set to Multi-Photo Slideshow!',
            black: '⬛ Stage Blackout ON — Projector screen is now pure black.',
            default: '📺 Projector Standby reset to Default.'
          };
          showAlert(msgMap[mode] || '✅ Standby screen updated!', true);
        })
        .catch(() => showAlert('❌ Could not update standby mode.', false));
    }

    function useStandbyFile(encName, fType) {
      const m = (fType === 'video') ? 'video' : 'image';
      fetch('/standby_set?mode=' + m + '&activeFile=' + encName, { method: 'POST' })
        .then(r => r.json())
        .then(cfg => {
          renderStandbyCard(cfg);
          showAlert('🎭 Projector standby backdrop updated live!', true);
        })
        .catch(() => showAlert('❌ Could not apply standby file.', false));
    }

    function deleteStandbyFile(encName) {
      if (!confirm('Delete standby backdrop ""' + decodeURIComponent(encName) + '""?')) return;
      fetch('/standby_delete?file=' + encName, { method: 'POST' })
        .then(r => r.json())
        .then(cfg => {
          renderStandbyCard(cfg);
          showAlert('🗑️ Standby file deleted.', true);
        })
        .catch(() => {});
    }

    function saveStandbyOptions(notify) {
      const fit = (document.getElementById('standbyFitSelect') || {}).value || 'cover';
      const slideSec = (document.getElementById('standbySlideSec') || {}).value || '8';
      const title = (document.getElementById('standbyTitleInput') || {}).value || '';
      const sub = (document.getElementById('standbySubInput') || {}).value || '';
      const mainPc = !!(document.getElementById('chkStandbyMainPc') || {}).checked;
      const body = 'fit=' + encodeURIComponent(fit) +
        '&slideSeconds=' + encodeURIComponent(slideSec) +
        '&overlayTitle=' + encodeURIComponent(title) +
        '&overlaySubtitle=' + encodeURIComponent(sub) +
        '&showOnMainPc=' + (mainPc ? 'true' : 'false');
      fetch('/standby_set', {
        method: 'POST',
        headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
        body: body
      })
        .then(r => r.json())
        .then(cfg => {
          renderStandbyCard(cfg);
          if (notify) showAlert('✅ Projector standby settings saved & synced live!', true);
        })
        .catch(() => showAlert('❌ Could not save standby settings.', false));
    }

    function clearStandbyOverlay() {
      const tInp = document.getElementById('standbyTitleInput');
      const sInp = document.getElementById('standbySubInput');
      if (tInp) tInp.value = '';
      if (sInp) sInp.value = '';
      saveStandbyOptions(true);
    }

    function uploadStandbyMedia() {
      if (!standbyFileInput || !standbyFileInput.files || standbyFileInput.files.length === 0) {
        alert('Please choose an image (JPG/PNG/WEBP) or short video (MP4/WEBM) first!');
        return;
      }
      const file = standbyFileInput.files[0];
      const fd = new FormData();
      fd.append('file', file);
      const sbBar = document.getElementById('sbBar');
      const sbFill = document.getElementById('sbFill');
      const btnUp = document.getElementById('btnStandbyUpload');
      if (sbBar) sbBar.style.display = 'block';
      if (sbFill) sbFill.style.width = '0%';
      if (btnUp) btnUp.disabled = true;

      const xhr = new XMLHttpRequest();
      xhr.open('POST', '/standby_upload', true);
      xhr.upload.onprogress = function(e) {
        if (e.lengthComputable && sbFill) {
          sbFill.style.width = Math.round((e.loaded / e.total) * 100) + '%';
        }
      };
      xhr.onload = function() {
        if (sbBar) sbBar.style.display = 'none';
        if (btnUp) btnUp.disabled = false;
        if (xhr.status === 200) {
          try { renderStandbyCard(JSON.parse(xhr.responseText)); } catch (e) { loadStandbyConfig(); }
          standbyFileInput.value = '';
          const lbl = document.getElementById('standbyFileChosen');
          if (lbl) { lbl.innerText = 'Supports JPG, PNG, WEBP banners & short MP4/WEBM background videos (saved permanently)'; lbl.style.color = '#94a3b8'; }
          showAlert('🎭 Standby backdrop uploaded & live on projector!', true);
        } else {
          showAlert('❌ Upload failed. Use JPG, PNG, WEBP, MP4, or WEBM.', false);
        }
      };
      xhr.onerror = function() {
        if (sbBar) sbBar.style.display = 'none';
        if (btnUp) btnUp.disabled = false;
        showAlert('❌ Network error uploading standby file.', false);
      };
      xhr.send(fd);
    }

    function pollPlaybackSync(forceSeek) {
      fetch('/playback_state?t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(st => {
          if (st && typeof st.standbyVersion === 'number' && st.standbyVersion !== lastConsoleStandbyVer) {
            loadStandbyConfig();
          }
          applyRemotePlaybackState(st, !!forceSeek);
          scheduleNextSyncPoll();
        })
        .catch(() => {
          scheduleNextSyncPoll();
        });
    }

    function scheduleNextSyncPoll() {
      if (syncPollTimer) clearTimeout(syncPollTimer);
      const delayMs = (syncActiveType !== 'none') ? 1500 : 3000;
      syncPollTimer = setTimeout(() => pollPlaybackSync(false), delayMs);
    }

    // Configure initial Mic UI & PC-only Multi-Display selector state
    configureMicModeUI();
    initPcMultiDisplayUI();
    if (isDesktopClient()) {
      const lr = document.getElementById('pcStandbyLauncherRow');
      if (lr) lr.style.display = 'block';
    }

    // Sync initial status and keep live status banners updated every 6 seconds
    pollServerStatus();
    setInterval(pollServerStatus, 6000);
    pollPlaybackSync(false);

    // =========================================================================
    // MAIN SERVER PC HARDWARE MIC / WIRELESS RECEIVER REMOTE CONTROL
    // =========================================================================
    let pcMicCurrentActive = false;
    let pcMicGainDebounce = null;

    function renderPcMicCard(st) {
      if (!st) return;
      pcMicCurrentActive = !!st.active;
      const badge = document.getElementById('pcMicBadge');
      const btn = document.getElementById('btnPcMicToggle');
      const sel = document.getElementById('pcMicDeviceSelect');
      const gainSlider = document.getElementById('pcMicGainSlider');
      const gainLbl = document.getElementById('pcMicGainLabel');
      const bgSel = document.getElementById('pcMicBgMode');
      const sensSel = document.getElementById('pcMicSens');
      const gateChk = document.getElementById('chkPcMicGate');

      if (badge) {
        badge.innerText = pcMicCurrentActive ? '🔴 ON AIR' : '⚪ OFF';
        badge.style.background = pcMicCurrentActive ? '#dc2626' : '#475569';
      }
      if (btn) {
        btn.className = pcMicCurrentActive ? 'btn btn-rose' : 'btn btn-emerald';
        btn.innerText = pcMicCurrentActive ? '⏹ TURN OFF SERVER PC MIC (MUTE)' : '🎤 TURN ON SERVER PC MIC (LIVE)';
      }
      if (sel && Array.isArray(st.devices) && st.devices.length > 0) {
        const prevVal = String(typeof st.deviceIndex === 'number' ? st.deviceIndex : -1);
        sel.innerHTML = '';
        st.devices.forEach(d => {
          const opt = document.createElement('option');
          opt.value = String(d.index);
          opt.text = '🎤 ' + d.name;
          if (String(d.index) === prevVal) opt.selected = true;
          sel.appendChild(opt);
        });
      }
      if (gainSlider && typeof st.gain === 'number' && document.activeElement !== gainSlider) {
        gainSlider.value = String(st.gain);
        if (gainLbl) gainLbl.innerText = st.gain + '%';
      }
      if (bgSel && st.bgMode) bgSel.value = st.bgMode;
      if (sensSel && st.sensitivity) sensSel.value = st.sensitivity;
      if (gateChk && typeof st.noiseGate === 'boolean') gateChk.checked = st.noiseGate;
      updateDuckIndicatorPills(!!st.bgDucked);
    }

    function loadPcMicStatus(notifyRefresh) {
      fetch('/pc_mic_status?t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(st => {
          renderPcMicCard(st);
          if (notifyRefresh) showAlert('🔄 Refreshed Server PC microphone inputs (' + ((st && st.devices) ? st.devices.length : 0) + ' found).', true);
        })
        .catch(() => {});
    }

    function onPcMicGainInput(val) {
      const lbl = document.getElementById('pcMicGainLabel');
      if (lbl) lbl.innerText = val + '%';
      if (pcMicGainDebounce) clearTimeout(pcMicGainDebounce);
      pcMicGainDebounce = setTimeout(() => {
        onPcMicOptionsChange();
      }, 180);
    }

    function buildPcMicQuery(nextActive) {
      const dev = (document.getElementById('pcMicDeviceSelect') || {}).value || '-1';
      const gain = (document.getElementById('pcMicGainSlider') || {}).value || '120';
      const bg = (document.getElementById('pcMicBgMode') || {}).value || 'voice_duck';
      const sens = (document.getElementById('pcMicSens') || {}).value || 'medium';
      const gate = !!(document.getElementById('chkPcMicGate') || {}).checked;
      let q = 'device=' + encodeURIComponent(dev) +
        '&gain=' + encodeURIComponent(gain) +
        '&bg=' + encodeURIComponent(bg) +
        '&sens=' + encodeURIComponent(sens) +
        '&gate=' + (gate ? '1' : '0');
      if (typeof nextActive === 'boolean') q += '&active=' + (nextActive ? '1' : '0');
      return q;
    }

    function togglePcMicOnOff() {
      const target = !pcMicCurrentActive;
      fetch('/pc_mic_control?' + buildPcMicQuery(target), { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(st => {
          renderPcMicCard(st);
          if (st && st.error) {
            showAlert('⚠️ ' + st.error, false);
          } else {
            showAlert(st.active ? '🎤 Server PC Wireless Mic is LIVE ON AIR!' : '⏹ Server PC Wireless Mic turned OFF.', true);
          }
        })
        .catch(() => showAlert('❌ Could not control Server PC Mic. Check Wi-Fi.', false));
    }

    function onPcMicOptionsChange() {
      fetch('/pc_mic_control?' + buildPcMicQuery(null), { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(st => {
          renderPcMicCard(st);
          if (st && st.error) showAlert('⚠️ ' + st.error, false);
        })
        .catch(() => {});
    }

    // =========================================================================
    // LIVE PRESENTATION SLIDES & WIRELESS CLICKER (PDF / PPTX / SLIDE IMAGES)
    // =========================================================================
    let presCurrentState = null;
    let presPreviewPdfPromise = null;
    let presPreviewPdfDocUrl = '';
    let presPreviewPdfDoc = null;
    let presPreviewRenderSeq = 0;
    let presPreviewLastKey = '';
    let presSwipeStartX = 0;

    const presFileInputEl = document.getElementById('presFileInput');
    if (presFileInputEl) {
      presFileInputEl.addEventListener('change', () => {
        const chosen = document.getElementById('presFileChosen');
        if (!chosen) return;
        const files = presFileInputEl.files;
        if (!files || files.length === 0) {
          chosen.innerText = 'Supports .pdf, .pptx/.ppt (auto-converted), or multi-select JPG/PNG slides';
        } else if (files.length === 1) {
          chosen.innerText = 'Selected: ' + files[0].name;
        } else {
          chosen.innerText = 'Selected ' + files.length + ' slide files (will import in slide order)';
        }
      });
    }

    const presStageEl = document.getElementById('presPreviewStage');
    if (presStageEl) {
      presStageEl.addEventListener('touchstart', (e) => {
        if (e.touches && e.touches.length === 1) presSwipeStartX = e.touches[0].clientX;
      }, { passive: true });
      presStageEl.addEventListener('touchend', (e) => {
        if (!presCurrentState || !presCurrentState.active) return;
        if (e.changedTouches && e.changedTouches.length === 1) {
          const dx = e.changedTouches[0].clientX - presSwipeStartX;
          if (dx < -45) presAction('next');
          else if (dx > 45) presAction('prev');
        }
      }, { passive: true });
    }

    window.addEventListener('keydown', (e) => {
      if (!presCurrentState || !presCurrentState.active) return;
      const tag = (document.activeElement && document.activeElement.tagName || '').toLowerCase();
      if (tag === 'input' || tag === 'textarea' || tag === 'select') return;
      if (e.key === 'ArrowRight') { e.preventDefault(); presAction('next'); }
      else if (e.key === 'ArrowLeft') { e.preventDefault(); presAction('prev'); }
      else if (e.key === 'b' || e.key === 'B') { e.preventDefault(); presAction('blackout'); }
    });

    function ensurePortalPdfJs() {
      if (window.pdfjsLib) return Promise.resolve(window.pdfjsLib);
      if (presPreviewPdfPromise) return presPreviewPdfPromise;
      presPreviewPdfPromise = new Promise((resolve) => {
        const s = document.createElement('script');
        s.src = 'https://cdnjs.cloudflare.com/ajax/libs/pdf.js/3.11.174/pdf.min.js';
        s.onload = () => {
          if (window.pdfjsLib && window.pdfjsLib.GlobalWorkerOptions) {
            window.pdfjsLib.GlobalWorkerOptions.workerSrc = 'https://cdnjs.cloudflare.com/ajax/libs/pdf.js/3.11.174/pdf.worker.min.js';
            resolve(window.pdfjsLib);
          } else resolve(null);
        };
        s.onerror = () => resolve(null);
        document.head.appendChild(s);
      });
      return presPreviewPdfPromise;
    }

    function renderPresentationUI(st) {
      if (!st) return;
      presCurrentState = st;
      const badge = document.getElementById('presStatusBadge');
      const livePanel = document.getElementById('presLivePanel');
      const titleEl = document.getElementById('presActiveTitle');
      const counterEl = document.getElementById('presSlideCounter');
      const curImg = document.getElementById('presCurImg');
      const curCanvas = document.getElementById('presCurCanvas');
      const curFallback = document.getElementById('presCurFallback');
      const blkBadge = document.getElementById('presBlackoutBadge');
      const btnBlk = document.getElementById('btnPresBlackout');
      const btnAuto = document.getElementById('btnPresAuto');
      const autoSecSel = document.getElementById('presAutoSec');
      const chkMainPc = document.getElementById('chkPresMainPc');
      const jumpStrip = document.getElementById('presJumpStrip');
      const decksBox = document.getElementById('presDecksContainer');

      if (chkMainPc && typeof st.showOnMainPc === 'boolean') chkMainPc.checked = st.showOnMainPc;
      if (autoSecSel && st.autoPlaySeconds) autoSecSel.value = String(st.autoPlaySeconds);

      if (badge) {
        if (st.active) {
          badge.innerText = st.blackout ? '⬛ BLACKOUT' : ('🟢 LIVE ' + st.currentSlide + '/' + st.slideCount);
          badge.style.background = st.blackout ? '#334155' : '#0891b2';
        } else {
          badge.innerText = '⚪ Ready';
          badge.style.background = '#475569';
        }
      }

      if (livePanel) livePanel.style.display = st.active ? 'block' : 'none';
      if (st.active) {
        if (titleEl) titleEl.innerText = st.deckName || 'Live Presentation';
        if (counterEl) counterEl.innerText = 'Slide ' + st.currentSlide + ' / ' + st.slideCount;
        if (blkBadge) blkBadge.style.display = st.blackout ? 'flex' : 'none';
        if (btnBlk) {
          btnBlk.className = st.blackout ? 'btn btn-amber' : 'btn btn-slate';
          btnBlk.innerText = st.blackout ? '💡 Resume Slide' : '⬛ Blackout';
        }
        if (btnAuto) {
          btnAuto.className = st.autoPlay ? 'btn btn-emerald' : 'btn btn-slate';
          btnAuto.innerText = st.autoPlay ? '⏸ Auto: ON' : '▶ Auto-Play';
        }

        // Slide Jump Strip (up to 60 quick jump pills)
        if (jumpStrip) {
          let jHtml = '';
          const total = Math.min(60, st.slideCount || 1);
          for (let i = 1; i <= total; i++) {
            const isCur = (i === st.currentSlide);
            jHtml += '<button type=""button"" onclick=""presGotoSlide(' + i + ')"" style=""flex-shrink:0; min-width:26px; padding:4px 6px; border-radius:6px; border:none; font-size:10.5px; font-weight:700; cursor:pointer; background:' + (isCur ? '#06b6d4' : '#1e293b') + '; color:' + (isCur ? '#020617' : '#cbd5e1') + ';"">' + i + '</button>';
          }
          jumpStrip.innerHTML = jHtml;
        }

        // Render Current Slide Preview
        const key = st.deckId + '|' + st.kind + '|' + st.currentSlide + '|' + st.currentUrl;
        if (key !== presPreviewLastKey) {
          presPreviewLastKey = key;
          if (st.kind === 'slides' && st.currentUrl) {
            if (curCanvas) curCanvas.style.display = 'none';
            if (curFallback) curFallback.style.display = 'none';
            if (curImg) { curImg.style.display = 'block'; curImg.src = st.currentUrl; }
          } else if (st.kind === 'pdf' && st.currentUrl) {
            if (curImg) curImg.style.display = 'none';
            const seq = ++presPreviewRenderSeq;
            const pageNum = Math.max(1, st.currentSlide || 1);
            ensurePortalPdfJs().then(lib => {
              if (seq !== presPreviewRenderSeq) return;
              if (!lib) {
                if (curCanvas) curCanvas.style.display = 'none';
                if (curFallback) { curFallback.style.display = 'block'; curFallback.innerText = '📄 PDF Slide ' + pageNum + ' / ' + st.slideCount + ' (Live on Projector)'; }
                return;
              }
              const lp = (presPreviewPdfDoc && presPreviewPdfDocUrl === st.currentUrl)
                ? Promise.resolve(presPreviewPdfDoc)
                : lib.getDocument(st.currentUrl).promise.then(doc => {
                    presPreviewPdfDoc = doc;
                    presPreviewPdfDocUrl = st.currentUrl;
                    if (doc && doc.numPages && doc.numPages !== st.slideCount) {
                      fetch('/presentation_control?op=set_count&deck=' + encodeURIComponent(st.deckId) + '&count=' + doc.numPages, { method: 'POST' })
                        .then(r => r.json()).then(renderPresentationUI).catch(() => {});
                    }
                    return doc;
                  });
              lp.then(doc => {
                if (seq !== presPreviewRenderSeq || !doc) return;
                const sp = Math.max(1, Math.min(doc.numPages || 1, pageNum));
                return doc.getPage(sp).then(page => {
                  if (seq !== presPreviewRenderSeq || !curCanvas) return;
                  const vp0 = page.getViewport({ scale: 1.0 });
                  const sc = Math.min(480 / vp0.width, 270 / vp0.height);
                  const vp = page.getViewport({ scale: Math.max(0.25, sc) });
                  curCanvas.width = Math.floor(vp.width);
                  curCanvas.height = Math.floor(vp.height);
                  curCanvas.style.display = 'block';
                  if (curFallback) curFallback.style.display = 'none';
                  return page.render({ canvasContext: curCanvas.getContext('2d'), viewport: vp }).promise;
                });
              }).catch(() => {
                if (curCanvas) curCanvas.style.display = 'none';
                if (curFallback) { curFallback.style.display = 'block'; curFallback.innerText = '📄 PDF Slide ' + pageNum + ' / ' + st.slideCount; }
              });
            });
          }
        }
      }

      // Render Saved Presentations List
      if (decksBox) {
        const decks = Array.isArray(st.decks) ? st.decks : [];
        if (decks.length === 0) {
          decksBox.innerHTML = '<div style=""font-size:11px; color:#64748b; text-align:center; padding:5px 0;"">No presentations uploaded yet.</div>';
        } else {
          let html = '';
          decks.forEach(d => {
            const isLive = st.active && st.deckId === d.id;
            const icon = (d.kind === 'pdf') ? '📄' : '🖼️';
            const safeName = String(d.name || d.id).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
            html += '<div style=""display:flex; align-items:center; justify-content:space-between; gap:6px; background:' + (isLive ? '#164e63' : '#0f172a') + '; border:1px solid ' + (isLive ? '#22d3ee' : '#334155') + '; border-radius:8px; padding:6px 8px;"">';
            html += '<div style=""flex:1; min-width:0;""><div style=""font-size:11.5px; font-weight:700; color:#f1f5f9; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;"">' + icon + ' ' + safeName + '</div>';
            html += '<div style=""font-size:9.5px; color:#94a3b8;"">' + d.slideCount + ' slide' + (d.slideCount === 1 ? '' : 's') + (isLive ? ' • LIVE NOW' : '') + '</div></div>';
            html += '<div style=""display:flex; gap:4px; flex-shrink:0;"">';
            html += '<button type=""button"" onclick=""presStartDeck(\'' + encodeURIComponent(d.id) + '\')"" style=""background:#0891b2; color:#fff; border:none; border-radius:6px; padding:4px 8px; font-size:10px; font-weight:700; cursor:pointer;"">▶ Present</button>';
            html += '<button type=""button"" onclick=""presDeleteDeck(\'' + encodeURIComponent(d.id) + '\')"" style=""background:#475569; color:#fda4af; border:none; border-radius:6px; padding:4px 7px; font-size:10px; cursor:pointer;"">🗑️</button>';
            html += '</div></div>';
          });
          decksBox.innerHTML = html;
        }
      }
    }

    function loadPresentationStatus() {
      fetch('/presentation_status?t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(renderPresentationUI)
        .catch(() => {});
    }

    function presAction(op) {
      fetch('/presentation_control?op=' + encodeURIComponent(op), { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(renderPresentationUI)
        .catch(() => showAlert('❌ Could not control presentation. Check Wi-Fi.', false));
    }

    function presGotoSlide(n) {
      fetch('/presentation_control?op=goto&slide=' + encodeURIComponent(n), { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(renderPresentationUI)
        .catch(() => {});
    }

    function presStartDeck(encodedId) {
      const mainPc = !!(document.getElementById('chkPresMainPc') || {}).checked;
      fetch('/presentation_control?op=start&deck=' + encodedId + '&slide=1&val=' + (mainPc ? '1' : '0'), { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(st => {
          renderPresentationUI(st);
          showAlert('📊 Presentation is LIVE on screen! Use ◀ / ▶ to control slides.', true);
        })
        .catch(() => showAlert('❌ Could not start presentation.', false));
    }

    function presDeleteDeck(encodedId) {
      if (!confirm('Delete this saved presentation deck?')) return;
      fetch('/presentation_control?op=delete&deck=' + encodedId, { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(st => {
          renderPresentationUI(st);
          showAlert('🗑️ Presentation deleted.', true);
        })
        .catch(() => {});
    }

    function presToggleAutoPlay() {
      const sec = (document.getElementById('presAutoSec') || {}).value || '8';
      fetch('/presentation_control?op=autoplay&sec=' + encodeURIComponent(sec), { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(renderPresentationUI)
        .catch(() => {});
    }

    function presUpdateAutoSec() {
      const sec = (document.getElementById('presAutoSec') || {}).value || '8';
      const isOn = !!(presCurrentState && presCurrentState.autoPlay);
      fetch('/presentation_control?op=autoplay&val=' + (isOn ? '1' : '0') + '&sec=' + encodeURIComponent(sec), { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(renderPresentationUI)
        .catch(() => {});
    }

    function presToggleMainPc() {
      const mainPc = !!(document.getElementById('chkPresMainPc') || {}).checked;
      fetch('/presentation_control?op=mainpc&val=' + (mainPc ? '1' : '0'), { method: 'POST', cache: 'no-store' })
        .then(r => r.json())
        .then(renderPresentationUI)
        .catch(() => {});
    }

    async function uploadPresentationDeck() {
      const inp = document.getElementById('presFileInput');
      const btn = document.getElementById('btnPresUpload');
      const bar = document.getElementById('presBar');
      const fill = document.getElementById('presFill');
      const nameInp = document.getElementById('presNameInput');
      const chosen = document.getElementById('presFileChosen');

      if (!inp || !inp.files || inp.files.length === 0) {
        alert('Please select a PDF, PowerPoint (.pptx), or Slide Images first!');
        return;
      }

      // Sort multiple selected slide images naturally (Slide2 before Slide10)
      const files = Array.from(inp.files).sort((a, b) => a.name.localeCompare(b.name, undefined, { numeric: true, sensitivity: 'base' }));
      const customName = (nameInp ? nameInp.value : '').trim();
      if (btn) btn.disabled = true;
      if (bar) bar.style.display = 'block';
      if (fill) fill.style.width = '8%';

      let deckId = '';
      let lastRes = null;
      try {
        for (let i = 0; i < files.length; i++) {
          const isLast = (i === files.length - 1);
          const f = files[i];
          const isPpt = /\.(pptx|ppt)$/i.test(f.name);
          if (chosen) {
            chosen.innerText = isPpt
              ? ('⏳ Uploading & converting PowerPoint ""' + f.name + '"" on Bell PC...')
              : ('⬆️ Uploading slide ' + (i + 1) + ' / ' + files.length + ': ' + f.name);
          }
          const fd = new FormData();
          fd.append('file', f, f.name);
          const url = '/presentation_upload?deck=' + encodeURIComponent(deckId) +
            '&name=' + encodeURIComponent(customName) +
            '&autostart=' + (isLast ? '1' : '0');

          const resp = await fetch(url, { method: 'POST', body: fd });
          const data = await resp.json();
          if (!data || !data.ok) {
            showAlert('⚠️ ' + ((data && data.error) ? data.error : 'Presentation upload failed.'), false);
            return;
          }
          deckId = data.deckId || deckId;
          lastRes = data;
          if (fill) fill.style.width = Math.round(((i + 1) / files.length) * 100) + '%';
        }

        if (lastRes && lastRes.ok) {
          showAlert('📊 Presentation ""' + lastRes.name + '"" (' + lastRes.slideCount + ' slides) is now LIVE!', true);
          inp.value = '';
          if (nameInp) nameInp.value = '';
          if (chosen) chosen.innerText = 'Supports .pdf, .pptx/.ppt (auto-converted), or multi-select JPG/PNG slides';
          loadPresentationStatus();
        }
      } catch (err) {
        showAlert('❌ Upload failed. Check Wi-Fi connection.', false);
      } finally {
        if (btn) btn.disabled = false;
        setTimeout(() => { if (bar) bar.style.display = 'none'; if (fill) fill.style.width = '0%'; }, 900);
      }
    }

    // Load saved media, YouTube queue, PC Mic, Presentations & Stage Standby config on startup
    loadSavedMedia();
    loadYouTubeQueue();
    loadStandbyConfig();
    loadPcMicStatus(false);
    loadPresentationStatus();
    setInterval(() => {
      if (presCurrentState && presCurrentState.active) loadPresentationStatus();
    }, 3000);
    setInterval(() => {
      if (syncActiveType === 'youtube') loadYouTubeQueue();
    }, 6000);
  </script>
</body>
</html>";
        }
    }
}
