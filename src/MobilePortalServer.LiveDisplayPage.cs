/*
 * Builds the fullscreen browser page for a synced display and returns it as one string from a
 * partial piece of MobilePortalServer. The page's script polls the server's /playback_state
 * endpoint every 900 ms and plays the named stream video or YouTube video at the server's computed
 * position. When no media is active, the page shows either a live presentation (image slides, or
 * PDF pages drawn with pdf.js) or a standby backdrop (black screen, image, looping video or
 * slideshow, with an optional text overlay). The standby and presentation settings are fetched
 * again only when the version numbers in the playback state change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.Runtime.InteropServices;

namespace SchoolBellSystem
{
    public partial class MobilePortalServer
    {
        /// <summary>
        /// Returns the same fixed markup on every call and reads no server state. Everything the
        /// page shows comes from its own requests to /playback_state, /standby_config,
        /// /presentation_status and /presentation_control, so the endpoints serving those paths
        /// must keep the JSON field names the script reads, such as mediaType, mediaId, position,
        /// updatedAt, serverNow, standbyVersion, presentationVersion and captions. Adding the query
        /// string mode=presentation makes the page close itself when the presentation ends, and
        /// adding autofs=1 makes it try fullscreen 150 ms after loading.
        /// </summary>
        private string GetLiveDisplayHtml()
        {
            // This is a C# verbatim string, so every "" inside it becomes a single quote character
            // in the output, and any new double quote in the HTML or script must be doubled. Media
            // layers stack by z-index: the HTML video and YouTube wrap (10) sit above the
            // presentation layer (8), which sits above standby (2). The player's expected position
            // is position plus (serverNow − updatedAt)/1000; for example, 10 + 2500 ms gives 12.5
            // s, and the player re-seeks only when it drifts more than 1.8 s. A single empty poll
            // is ignored while media plays, and the slideshow interval is held between 3 and 60
            // seconds.
            return @"<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""UTF-8"">
  <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
  <title>Synced Fullscreen Display - Northwind Campus Media</title>
  <link rel=""icon"" type=""image/png"" href=""/logo.png"">
  <style>
    * { box-sizing: border-box; margin: 0; padding: 0; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; }
    html, body { width: 100%; height: 100%; overflow: hidden; background: #000; color: #f8fafc; user-select: none; }
    body.hide-cursor, body.hide-cursor * { cursor: none !important; }
    #stage { position: fixed; inset: 0; width: 100vw; height: 100vh; background: #000; display: flex; align-items: center; justify-content: center; }
    #standbyLayer { position: absolute; inset: 0; width: 100%; height: 100%; background: #000; z-index: 2; overflow: hidden; display: flex; align-items: center; justify-content: center; }
    .standby-slide { position: absolute; inset: 0; width: 100%; height: 100%; object-fit: cover; opacity: 0; transition: opacity 0.9s ease-in-out; pointer-events: none; }
    .standby-slide.visible { opacity: 1; }
    #standbyVideo { position: absolute; inset: 0; width: 100%; height: 100%; object-fit: cover; display: none; background: #000; pointer-events: none; }
    #standbyBox { text-align: center; padding: 28px; color: #94a3b8; z-index: 4; display: none; }
    #standbyBox h2 { color: #38bdf8; font-size: 26px; margin-bottom: 8px; }
    #standbyBox p { font-size: 15px; color: #cbd5e1; }
    #standbyTextOverlay {
      position: absolute; left: 0; right: 0; bottom: 0; z-index: 6;
      padding: 48px 5vw 42px 5vw;
      background: linear-gradient(to top, rgba(2, 6, 23, 0.88) 0%, rgba(2, 6, 23, 0.55) 60%, rgba(2, 6, 23, 0) 100%);
      text-align: center; display: none; pointer-events: none;
    }
    #standbyTextOverlay.centered {
      inset: 0; display: flex; flex-direction: column; align-items: center; justify-content: center;
      background: radial-gradient(circle at center, rgba(15, 23, 42, 0.72) 0%, rgba(2, 6, 23, 0.95) 100%);
    }
    #standbyOverlayTitle {
      font-size: clamp(28px, 4.4vw, 62px); font-weight: 800; color: #ffffff;
      text-shadow: 0 4px 24px rgba(0, 0, 0, 0.85); letter-spacing: 0.4px; line-height: 1.18;
    }
    #standbyOverlaySubtitle {
      font-size: clamp(16px, 2.1vw, 30px); font-weight: 500; color: #38bdf8;
      margin-top: 10px; text-shadow: 0 2px 14px rgba(0, 0, 0, 0.85);
    }
    #ytWrap, #htmlVideo { position: absolute; inset: 0; width: 100%; height: 100%; display: none; z-index: 10; }
    #presentationLayer { position: absolute; inset: 0; width: 100%; height: 100%; background: #000; display: none; align-items: center; justify-content: center; z-index: 8; overflow: hidden; }
    #presSlideImg { max-width: 100%; max-height: 100%; width: 100%; height: 100%; object-fit: contain; display: none; background: #000; }
    #presPdfCanvas { max-width: 100%; max-height: 100%; display: none; background: #000; }
    #presPdfFrame { position: absolute; inset: 0; width: 100%; height: 100%; border: none; display: none; background: #000; }
    #presBlackoutMask { position: absolute; inset: 0; background: #000; display: none; z-index: 9; }
    #ytPlayer { width: 100%; height: 100%; }
    #htmlVideo { object-fit: contain; background: #000; }
    #topHud {
      position: fixed; top: 14px; left: 16px; right: 16px; z-index: 50;
      display: flex; align-items: center; justify-content: space-between; gap: 10px;
      background: rgba(15, 23, 42, 0.82); border: 1px solid rgba(56, 189, 248, 0.35);
      border-radius: 12px; padding: 10px 14px; backdrop-filter: blur(8px);
      transition: opacity 0.25s;
    }
    #topHud.hidden-hud { opacity: 0; pointer-events: none; }
    .hud-btn {
      background: #1e293b; color: #f8fafc; border: 1px solid #475569; border-radius: 8px;
      padding: 7px 12px; font-size: 12.5px; font-weight: 700; cursor: pointer;
    }
    .hud-btn:hover { background: #334155; }
    .hud-btn-primary { background: #059669; border-color: #10b981; }
    .hud-btn-danger { background: #be123c; border-color: #f43f5e; }
  </style>
</head>
<body>
  <div id=""stage"" onclick=""if (!document.fullscreenElement) enterFullscreenNow();"" ondblclick=""toggleFullscreen()"">
    <div id=""standbyLayer"">
      <img id=""standbyImgA"" class=""standby-slide"" alt="""">
      <img id=""standbyImgB"" class=""standby-slide"" alt="""">
      <video id=""standbyVideo"" autoplay loop muted playsinline></video>
      <div id=""standbyBox"">
        <h2>📺 Synced Classroom / Hall Display Ready</h2>
        <p id=""standbySub"">Waiting for video or YouTube broadcast from School Bell System...</p>
      </div>
      <div id=""standbyTextOverlay"">
        <div id=""standbyOverlayTitle""></div>
        <div id=""standbyOverlaySubtitle""></div>
      </div>
    </div>
    <div id=""presentationLayer"">
      <img id=""presSlideImg"" alt=""Presentation Slide"">
      <canvas id=""presPdfCanvas""></canvas>
      <iframe id=""presPdfFrame"" title=""PDF Slide""></iframe>
      <div id=""presBlackoutMask""></div>
    </div>
    <div id=""ytWrap""><div id=""ytPlayer""></div></div>
    <video id=""htmlVideo"" playsinline muted></video>
  </div>

  <div id=""topHud"" class=""hidden-hud"">
    <div style=""display:flex; align-items:center; gap:10px; overflow:hidden;"">
      <span id=""hudBadge"" style=""background:#059669; color:#fff; font-size:11px; font-weight:800; padding:4px 9px; border-radius:999px; flex-shrink:0;"">● SYNCED</span>
      <span id=""hudTitle"" style=""font-size:13.5px; font-weight:700; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;"">Synced Display</span>
    </div>
    <div style=""display:flex; gap:8px; flex-shrink:0;"">
      <button class=""hud-btn"" id=""btnMute"" onclick=""toggleMute()"">🔇 Muted</button>
      <button class=""hud-btn"" onclick=""pollSync(true)"">🔄 Sync</button>
      <button class=""hud-btn hud-btn-primary"" id=""btnFs"" onclick=""toggleFullscreen()"">⛶ Fullscreen</button>
      <button class=""hud-btn hud-btn-danger"" onclick=""window.close()"">✕ Close</button>
    </div>
  </div>

  <script>
    let isMuted = true;
    let activeType = 'none';
    let activeId = '';
    let ytApiLoaded = false;
    let ytApiReady = false;
    let ytPlayer = null;
    let ytReady = false;
    let ytCaptionsEnabled = false;
    let pendingYt = null;
    let hudTimer = null;
    let cursorTimer = null;

    // Stage / Projector Idle Standby State
    let standbyCfg = null;
    let lastStandbyVersion = -1;
    let currentStandbyVideoUrl = '';
    let slideshowTimer = null;
    let slideshowIndex = 0;
    let slideshowUseA = true;
    let slideshowUrls = [];

    // Live Presentation Slides State
    let presState = null;
    let lastPresVersion = -1;
    let presPdfLibPromise = null;
    let presPdfDocUrl = '';
    let presPdfDoc = null;
    let presPdfRenderSeq = 0;
    let presLastRenderedKey = '';
    const isPresentationOnlyKiosk = (window.location.search.indexOf('mode=presentation') >= 0);

    function ensurePdfJsLib() {
      if (window.pdfjsLib) return Promise.resolve(window.pdfjsLib);
      if (presPdfLibPromise) return presPdfLibPromise;
      presPdfLibPromise = new Promise((resolve) => {
        const s = document.createElement('script');
        s.src = 'https://cdnjs.cloudflare.com/ajax/libs/pdf.js/3.11.174/pdf.min.js';
        s.onload = () => {
          if (window.pdfjsLib && window.pdfjsLib.GlobalWorkerOptions) {
            window.pdfjsLib.GlobalWorkerOptions.workerSrc = 'https://cdnjs.cloudflare.com/ajax/libs/pdf.js/3.11.174/pdf.worker.min.js';
            resolve(window.pdfjsLib);
          } else {
            resolve(null);
          }
        };
        s.onerror = () => resolve(null);
        document.head.appendChild(s);
      });
      return presPdfLibPromise;
    }

    function renderPresentationLayer() {
      const layer = document.getElementById('presentationLayer');
      const img = document.getElementById('presSlideImg');
      const canvas = document.getElementById('presPdfCanvas');
      const frame = document.getElementById('presPdfFrame');
      const mask = document.getElementById('presBlackoutMask');
      if (!layer) return;

      if (activeType !== 'none' || !presState || !presState.active) {
        layer.style.display = 'none';
        if (isPresentationOnlyKiosk && presState && !presState.active) {
          try { window.close(); } catch (e) {}
        }
        return;
      }

      pauseStandbyBackdrop();
      layer.style.display = 'flex';
      if (mask) mask.style.display = presState.blackout ? 'block' : 'none';

      const titleEl = document.getElementById('hudTitle');
      const badgeEl = document.getElementById('hudBadge');
      if (titleEl) titleEl.innerText = '📊 ' + (presState.deckName || 'Presentation') + ' (' + presState.currentSlide + ' / ' + presState.slideCount + ')';
      if (badgeEl) {
        badgeEl.innerText = presState.blackout ? '⬛ BLACKOUT' : ('📊 SLIDE ' + presState.currentSlide + '/' + presState.slideCount);
        badgeEl.style.background = presState.blackout ? '#334155' : '#7c3aed';
      }

      if (presState.blackout) return;

      const renderKey = presState.deckId + '|' + presState.kind + '|' + presState.currentSlide + '|' + presState.currentUrl;
      if (renderKey === presLastRenderedKey) return;
      presLastRenderedKey = renderKey;

      if (presState.kind === 'slides' && presState.currentUrl) {
        if (canvas) canvas.style.display = 'none';
        if (frame) frame.style.display = 'none';
        if (img) {
          img.style.display = 'block';
          img.src = presState.currentUrl;
        }
        if (presState.nextUrl && presState.nextUrl !== presState.currentUrl) {
          const preload = new Image();
          preload.src = presState.nextUrl;
        }
      } else if (presState.kind === 'pdf' && presState.currentUrl) {
        if (img) img.style.display = 'none';
        const pageNum = Math.max(1, presState.currentSlide || 1);
        const pdfUrl = presState.currentUrl;
        const seq = ++presPdfRenderSeq;
        ensurePdfJsLib().then(lib => {
          if (seq !== presPdfRenderSeq) return;
          if (!lib) {
            // 100% offline browser native PDF fallback
            if (canvas) canvas.style.display = 'none';
            if (frame) {
              frame.style.display = 'block';
              frame.src = pdfUrl + '#page=' + pageNum + '&toolbar=0&navpanes=0&scrollbar=0&view=Fit';
            }
            return;
          }
          const loadPromise = (presPdfDoc && presPdfDocUrl === pdfUrl)
            ? Promise.resolve(presPdfDoc)
            : lib.getDocument(pdfUrl).promise.then(doc => {
                presPdfDoc = doc;
                presPdfDocUrl = pdfUrl;
                if (doc && doc.numPages && doc.numPages !== presState.slideCount) {
                  fetch('/presentation_control?op=set_count&deck=' + encodeURIComponent(presState.deckId) + '&count=' + doc.numPages, { method: 'POST' }).catch(() => {});
                }
                return doc;
              });
          loadPromise.then(doc => {
            if (seq !== presPdfRenderSeq || !doc) return;
            const safePage = Math.max(1, Math.min(doc.numPages || 1, pageNum));
            return doc.getPage(safePage).then(page => {
              if (seq !== presPdfRenderSeq || !canvas) return;
              const baseVp = page.getViewport({ scale: 1.0 });
              const dpr = Math.min(2, window.devicePixelRatio || 1);
              const fitScale = Math.min((window.innerWidth * dpr) / baseVp.width, (window.innerHeight * dpr) / baseVp.height);
              const vp = page.getViewport({ scale: Math.max(0.5, fitScale) });
              canvas.width = Math.floor(vp.width);
              canvas.height = Math.floor(vp.height);
              canvas.style.width = Math.floor(vp.width / dpr) + 'px';
              canvas.style.height = Math.floor(vp.height / dpr) + 'px';
              canvas.style.display = 'block';
              if (frame) frame.style.display = 'none';
              return page.render({ canvasContext: canvas.getContext('2d'), viewport: vp }).promise;
            });
          }).catch(() => {
            if (canvas) canvas.style.display = 'none';
            if (frame) {
              frame.style.display = 'block';
              frame.src = pdfUrl + '#page=' + pageNum + '&toolbar=0&navpanes=0&scrollbar=0&view=Fit';
            }
          });
        });
      }
    }

    function fetchPresentationState() {
      fetch('/presentation_status?t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(ps => {
          if (!ps) return;
          presState = ps;
          lastPresVersion = ps.version || 0;
          if (ps.active && activeType === 'none') {
            renderPresentationLayer();
          } else {
            const layer = document.getElementById('presentationLayer');
            if (layer) layer.style.display = 'none';
            if (isPresentationOnlyKiosk && !ps.active) {
              try { window.close(); } catch (e) {}
            } else if (activeType === 'none') {
              renderStandbyBackdrop();
            }
          }
        })
        .catch(() => {});
    }

    function resetCursorHide() {
      document.body.classList.remove('hide-cursor');
      if (cursorTimer) clearTimeout(cursorTimer);
      cursorTimer = setTimeout(() => {
        document.body.classList.add('hide-cursor');
      }, 2200);
    }

    function showHudTemp() {
      const hud = document.getElementById('topHud');
      if (!hud) return;
      hud.classList.remove('hidden-hud');
      if (hudTimer) clearTimeout(hudTimer);
      hudTimer = setTimeout(() => {
        hud.classList.add('hidden-hud');
      }, 2600);
    }

    window.addEventListener('mousemove', (e) => {
      resetCursorHide();
      if (e && e.clientY < 55) showHudTemp();
    });
    window.addEventListener('keydown', (e) => {
      if (e.key === 'f' || e.key === 'F') toggleFullscreen();
      if (presState && presState.active && activeType === 'none') {
        if (e.key === 'ArrowRight' || e.key === ' ' || e.key === 'PageDown') {
          e.preventDefault();
          fetch('/presentation_control?op=next', { method: 'POST' }).then(() => fetchPresentationState()).catch(() => {});
        } else if (e.key === 'ArrowLeft' || e.key === 'PageUp') {
          e.preventDefault();
          fetch('/presentation_control?op=prev', { method: 'POST' }).then(() => fetchPresentationState()).catch(() => {});
        } else if (e.key === 'b' || e.key === 'B') {
          fetch('/presentation_control?op=blackout', { method: 'POST' }).then(() => fetchPresentationState()).catch(() => {});
        } else if (e.key === 'Escape' && isPresentationOnlyKiosk) {
          fetch('/presentation_control?op=stop', { method: 'POST' }).catch(() => {});
          try { window.close(); } catch (err) {}
        }
      }
    });
    window.addEventListener('resize', () => {
      if (presState && presState.active && presState.kind === 'pdf' && activeType === 'none') {
        presLastRenderedKey = '';
        renderPresentationLayer();
      }
    });

    function stopSlideshowTimer() {
      if (slideshowTimer) { clearInterval(slideshowTimer); slideshowTimer = null; }
    }

    function pauseStandbyBackdrop() {
      const layer = document.getElementById('standbyLayer');
      const sbVid = document.getElementById('standbyVideo');
      stopSlideshowTimer();
      if (sbVid) { try { sbVid.pause(); } catch (e) {} }
      if (layer) layer.style.display = 'none';
    }

    function renderStandbyBackdrop() {
      const layer = document.getElementById('standbyLayer');
      const imgA = document.getElementById('standbyImgA');
      const imgB = document.getElementById('standbyImgB');
      const sbVid = document.getElementById('standbyVideo');
      const sbBox = document.getElementById('standbyBox');
      const overlay = document.getElementById('standbyTextOverlay');
      const oTitle = document.getElementById('standbyOverlayTitle');
      const oSub = document.getElementById('standbyOverlaySubtitle');

      if (!layer) return;
      if (activeType !== 'none') {
        pauseStandbyBackdrop();
        return;
      }

      layer.style.display = 'flex';
      const cfg = standbyCfg || { mode: 'default', fit: 'cover', slideSeconds: 8, overlayTitle: '', overlaySubtitle: '', files: [] };
      const mode = (cfg.mode || 'default').toLowerCase();
      const fit = (cfg.fit === 'contain') ? 'contain' : 'cover';

      if (imgA) imgA.style.objectFit = fit;
      if (imgB) imgB.style.objectFit = fit;
      if (sbVid) sbVid.style.objectFit = fit;

      stopSlideshowTimer();
      if (sbBox) sbBox.style.display = 'none';

      let hasVisualMedia = false;

      if (mode === 'black') {
        if (imgA) imgA.classList.remove('visible');
        if (imgB) imgB.classList.remove('visible');
        if (sbVid) { try { sbVid.pause(); } catch (e) {} sbVid.style.display = 'none'; }
        if (overlay) { overlay.style.display = 'none'; overlay.classList.remove('centered'); }
        return;
      }

      if (mode === 'video' && cfg.activeUrl) {
        hasVisualMedia = true;
        if (imgA) imgA.classList.remove('visible');
        if (imgB) imgB.classList.remove('visible');
        if (sbVid) {
          sbVid.style.display = 'block';
          sbVid.muted = true;
          sbVid.loop = true;
          const targetUrl = cfg.activeUrl + '&v=' + (cfg.version || 1);
          if (currentStandbyVideoUrl !== targetUrl) {
            currentStandbyVideoUrl = targetUrl;
            sbVid.src = targetUrl;
            sbVid.load();
          }
          sbVid.play().catch(() => {});
        }
      } else if (mode === 'image' && cfg.activeUrl) {
        hasVisualMedia = true;
        if (sbVid) { try { sbVid.pause(); } catch (e) {} sbVid.style.display = 'none'; }
        if (imgB) imgB.classList.remove('visible');
        if (imgA) {
          const targetImg = cfg.activeUrl + '&v=' + (cfg.version || 1);
          if (imgA.getAttribute('data-src') !== targetImg) {
            imgA.setAttribute('data-src', targetImg);
            imgA.src = targetImg;
          }
          imgA.classList.add('visible');
        }
      } else if (mode === 'slideshow') {
        if (sbVid) { try { sbVid.pause(); } catch (e) {} sbVid.style.display = 'none'; }
        const imgs = (cfg.files || []).filter(f => f.type === 'image').map(f => f.url + '&v=' + (cfg.version || 1));
        if (imgs.length > 0) {
          hasVisualMedia = true;
          slideshowUrls = imgs;
          if (slideshowIndex >= slideshowUrls.length) slideshowIndex = 0;
          const showSlide = (idx) => {
            const url = slideshowUrls[idx % slideshowUrls.length];
            if (slideshowUseA && imgA && imgB) {
              imgA.src = url;
              imgA.classList.add('visible');
              imgB.classList.remove('visible');
            } else if (imgA && imgB) {
              imgB.src = url;
              imgB.classList.add('visible');
              imgA.classList.remove('visible');
            }
            slideshowUseA = !slideshowUseA;
          };
          showSlide(slideshowIndex);
          if (slideshowUrls.length > 1) {
            const intervalMs = Math.max(3, Math.min(60, cfg.slideSeconds || 8)) * 1000;
            slideshowTimer = setInterval(() => {
              if (activeType !== 'none') return;
              slideshowIndex = (slideshowIndex + 1) % slideshowUrls.length;
              showSlide(slideshowIndex);
            }, intervalMs);
          }
        } else {
          if (imgA) imgA.classList.remove('visible');
          if (imgB) imgB.classList.remove('visible');
          if (sbBox) sbBox.style.display = 'block';
        }
      } else {
        // Default standby
        if (imgA) imgA.classList.remove('visible');
        if (imgB) imgB.classList.remove('visible');
        if (sbVid) { try { sbVid.pause(); } catch (e) {} sbVid.style.display = 'none'; }
        if (!(cfg.overlayTitle || cfg.overlaySubtitle)) {
          if (sbBox) sbBox.style.display = 'block';
        }
      }

      // Optional Event Title & Subtitle Overlay (hidden when both empty)
      const hasTitle = !!(cfg.overlayTitle && cfg.overlayTitle.trim());
      const hasSub = !!(cfg.overlaySubtitle && cfg.overlaySubtitle.trim());
      if (overlay && (hasTitle || hasSub)) {
        if (oTitle) { oTitle.innerText = cfg.overlayTitle || ''; oTitle.style.display = hasTitle ? 'block' : 'none'; }
        if (oSub) { oSub.innerText = cfg.overlaySubtitle || ''; oSub.style.display = hasSub ? 'block' : 'none'; }
        if (hasVisualMedia) {
          overlay.classList.remove('centered');
          overlay.style.display = 'block';
        } else {
          overlay.classList.add('centered');
          overlay.style.display = 'flex';
        }
      } else if (overlay) {
        overlay.style.display = 'none';
        overlay.classList.remove('centered');
      }
    }

    function fetchStandbyConfig() {
      fetch('/standby_config?t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(cfg => {
          if (!cfg) return;
          standbyCfg = cfg;
          lastStandbyVersion = cfg.version || 0;
          if (activeType === 'none') renderStandbyBackdrop();
        })
        .catch(() => {});
    }

    function enterFullscreenNow() {
      const el = document.documentElement;
      if (!document.fullscreenElement) {
        const req = el.requestFullscreen || el.webkitRequestFullscreen || el.msRequestFullscreen;
        if (req) {
          try {
            const pr = (window.__targetScreen && el.requestFullscreen)
              ? el.requestFullscreen({ screen: window.__targetScreen })
              : req.call(el);
            if (pr && pr.catch) pr.catch(() => {});
          } catch (e) {}
        }
      }
      if (activeType === 'video') {
        const v = document.getElementById('htmlVideo');
        if (v) v.play().catch(() => {});
      } else if (activeType === 'youtube' && ytPlayer && ytReady) {
        try { ytPlayer.playVideo(); } catch (e) {}
      } else if (activeType === 'none') {
        const sbVid = document.getElementById('standbyVideo');
        if (sbVid && sbVid.style.display === 'block') sbVid.play().catch(() => {});
      }
    }

    function toggleFullscreen() {
      if (document.fullscreenElement) {
        document.exitFullscreen().catch(() => {});
      } else {
        enterFullscreenNow();
      }
    }

    document.addEventListener('fullscreenchange', () => {
      const btn = document.getElementById('btnFs');
      if (btn) btn.innerText = document.fullscreenElement ? '🗗 Exit Fullscreen' : '⛶ Fullscreen';
    });

    function toggleMute() {
      isMuted = !isMuted;
      const v = document.getElementById('htmlVideo');
      if (v) v.muted = isMuted;
      if (ytPlayer && ytReady) {
        try { if (isMuted) ytPlayer.mute(); else ytPlayer.unMute(); } catch (e) {}
      }
      const btn = document.getElementById('btnMute');
      if (btn) btn.innerText = isMuted ? '🔇 Muted' : '🔊 Sound ON';
    }

    function ensureYtApi() {
      if (ytApiLoaded) return;
      ytApiLoaded = true;
      window.onYouTubeIframeAPIReady = function() {
        ytApiReady = true;
        if (pendingYt) loadYt(pendingYt.id, pendingYt.pos, pendingYt.playing);
      };
      const s = document.createElement('script');
      s.src = 'https://www.youtube.com/iframe_api';
      document.head.appendChild(s);
    }

    function applyDisplayCaptions(enabled) {
      ytCaptionsEnabled = !!enabled;
      if (!ytPlayer || !ytReady) return;
      try {
        if (!ytCaptionsEnabled) {
          if (typeof ytPlayer.unloadModule === 'function') {
            try { ytPlayer.unloadModule('captions'); } catch (e) {}
            try { ytPlayer.unloadModule('cc'); } catch (e) {}
          }
          if (typeof ytPlayer.setOption === 'function') {
            try { ytPlayer.setOption('captions', 'track', {}); } catch (e) {}
            try { ytPlayer.setOption('cc', 'track', {}); } catch (e) {}
          }
        } else {
          if (typeof ytPlayer.loadModule === 'function') {
            try { ytPlayer.loadModule('captions'); } catch (e) {}
            try { ytPlayer.loadModule('cc'); } catch (e) {}
          }
          setTimeout(() => {
            try {
              const tracks = (ytPlayer.getOption && (ytPlayer.getOption('captions', 'tracklist') || ytPlayer.getOption('cc', 'tracklist'))) || null;
              if (tracks && tracks.length > 0 && ytPlayer.setOption) ytPlayer.setOption('captions', 'track', tracks[0]);
            } catch (e) {}
          }, 250);
        }
      } catch (e) {}
    }

    function loadYt(id, pos, playing) {
      pendingYt = { id: id, pos: pos, playing: playing };
      ensureYtApi();
      if (!ytApiReady || typeof YT === 'undefined' || !YT.Player) return;
      if (!ytPlayer) {
        ytReady = false;
        ytPlayer = new YT.Player('ytPlayer', {
          width: '100%', height: '100%', videoId: id,
          playerVars: { autoplay: playing ? 1 : 0, controls: 0, rel: 0, modestbranding: 1, cc_load_policy: ytCaptionsEnabled ? 1 : 0, playsinline: 1, mute: isMuted ? 1 : 0, start: Math.floor(Math.max(0, pos || 0)) },
          events: {
            onReady: function(ev) {
              ytReady = true;
              if (pendingYt && pendingYt.id !== id) { loadYt(pendingYt.id, pendingYt.pos, pendingYt.playing); return; }
              try {
                if (isMuted) ev.target.mute(); else ev.target.unMute();
                applyDisplayCaptions(ytCaptionsEnabled);
                if (pos > 1) ev.target.seekTo(pos, true);
                if (playing) ev.target.playVideo(); else ev.target.pauseVideo();
              } catch (e) {}
            },
            onStateChange: function(ev) {
              if (ev.data === 1) {
                applyDisplayCaptions(ytCaptionsEnabled);
                setTimeout(() => applyDisplayCaptions(ytCaptionsEnabled), 400);
              }
            }
          }
        });
      } else if (ytReady) {
        try {
          if (isMuted) ytPlayer.mute(); else ytPlayer.unMute();
          ytPlayer.loadVideoById({ videoId: id, startSeconds: Math.max(0, pos || 0) });
          setTimeout(() => applyDisplayCaptions(ytCaptionsEnabled), 450);
          if (!playing) setTimeout(() => { try { ytPlayer.pauseVideo(); } catch (e) {} }, 350);
        } catch (e) {}
      }
    }

    let consecutiveNone = 0;

    function applyState(st, forceSeek) {
      const v = document.getElementById('htmlVideo');
      const ytWrap = document.getElementById('ytWrap');
      const titleEl = document.getElementById('hudTitle');
      const badgeEl = document.getElementById('hudBadge');

      if (st && typeof st.standbyVersion === 'number' && st.standbyVersion !== lastStandbyVersion) {
        lastStandbyVersion = st.standbyVersion;
        fetchStandbyConfig();
      }
      if (st && typeof st.presentationVersion === 'number' && st.presentationVersion !== lastPresVersion) {
        lastPresVersion = st.presentationVersion;
        fetchPresentationState();
      }
      if (st && typeof st.captions === 'boolean' && st.captions !== ytCaptionsEnabled) {
        applyDisplayCaptions(st.captions);
      }

      if (!st || !st.mediaType || st.mediaType === 'none' || !st.mediaId) {
        consecutiveNone++;
        if (activeType !== 'none' && consecutiveNone < 2) {
          return; // Debounce brief loop/track-switch transition
        }
        const wasPlaying = (activeType !== 'none');
        if (wasPlaying) {
          activeType = 'none'; activeId = '';
          if (v) { try { v.pause(); } catch (e) {} v.style.display = 'none'; }
          if (ytWrap) ytWrap.style.display = 'none';
          if (ytPlayer && ytReady) { try { ytPlayer.pauseVideo(); } catch (e) {} }
          if (presState && presState.active) {
            presLastRenderedKey = '';
            renderPresentationLayer();
          } else {
            renderStandbyBackdrop();
          }
        } else if (presState && presState.active) {
          renderPresentationLayer();
        } else if (!standbyCfg) {
          fetchStandbyConfig();
        }
        if (!(presState && presState.active)) {
          if (titleEl) titleEl.innerText = 'Stage Standby Screen';
          if (badgeEl) { badgeEl.innerText = '● STANDBY'; badgeEl.style.background = '#475569'; }
        }
        return;
      }
      consecutiveNone = 0;

      const presLayer = document.getElementById('presentationLayer');
      if (presLayer) presLayer.style.display = 'none';
      pauseStandbyBackdrop();
      const elapsed = (st.isPlaying && st.serverNow && st.updatedAt) ? Math.max(0, (st.serverNow - st.updatedAt) / 1000.0) : 0;
      const expectedPos = Math.max(0, (st.position || 0) + elapsed);
      const changed = (st.mediaType !== activeType) || (st.mediaId !== activeId);
      activeType = st.mediaType;
      activeId = st.mediaId;

      if (titleEl) titleEl.innerText = (st.mediaType === 'youtube' ? '📺 ' : '🎥 ') + (st.title || st.mediaId);
      if (badgeEl) {
        badgeEl.innerText = st.isPlaying ? '● LIVE SYNCED' : '⏸ PAUSED';
        badgeEl.style.background = st.isPlaying ? '#059669' : '#d97706';
      }

      if (st.mediaType === 'video' && st.streamUrl) {
        if (ytWrap) ytWrap.style.display = 'none';
        if (ytPlayer && ytReady) { try { ytPlayer.pauseVideo(); } catch (e) {} }
        if (v) {
          v.style.display = 'block';
          v.muted = isMuted;
          if (changed) {
            v.src = st.streamUrl;
            v.load();
            v.onloadedmetadata = function() {
              try {
                if (expectedPos > 0.5 && (!v.duration || expectedPos < v.duration)) v.currentTime = expectedPos;
                if (st.isPlaying) v.play().catch(() => {});
              } catch (e) {}
            };
          } else {
            if (!isNaN(v.currentTime) && v.readyState >= 2) {
              if (forceSeek || v.ended || Math.abs(v.currentTime - expectedPos) > 1.8) {
                try { v.currentTime = expectedPos; } catch (e) {}
              }
            }
            if (st.isPlaying && (v.paused || v.ended) && v.readyState >= 2) v.play().catch(() => {});
            else if (!st.isPlaying && !v.paused) v.pause();
          }
        }
      } else if (st.mediaType === 'youtube') {
        if (v) { try { v.pause(); } catch (e) {} v.style.display = 'none'; }
        if (ytWrap) ytWrap.style.display = 'block';
        if (changed) {
          loadYt(st.mediaId, expectedPos, !!st.isPlaying);
        } else if (ytPlayer && ytReady) {
          try {
            const pSt = ytPlayer.getPlayerState ? ytPlayer.getPlayerState() : -1;
            const ct = ytPlayer.getCurrentTime ? (ytPlayer.getCurrentTime() || 0) : 0;
            if (pSt === 0 && st.isPlaying) {
              ytPlayer.loadVideoById({ videoId: st.mediaId, startSeconds: Math.max(0, expectedPos) });
            } else {
              if (forceSeek || Math.abs(ct - expectedPos) > 1.8) ytPlayer.seekTo(expectedPos, true);
              if (st.isPlaying && pSt !== 1 && pSt !== 3) ytPlayer.playVideo();
              else if (!st.isPlaying && pSt === 1) ytPlayer.pauseVideo();
            }
          } catch (e) {}
        }
      }
    }

    function pollSync(forceSeek) {
      fetch('/playback_state?t=' + Date.now(), { cache: 'no-store' })
        .then(r => r.json())
        .then(st => applyState(st, !!forceSeek))
        .catch(() => {});
    }

    fetchStandbyConfig();
    fetchPresentationState();
    pollSync(true);
    setInterval(() => pollSync(false), 900);
    resetCursorHide();
    // Auto-attempt fullscreen if opened from a user click on a second display
    setTimeout(() => {
      if (window.location.search.indexOf('autofs=1') >= 0) {
        enterFullscreenNow();
      }
    }, 150);
  </script>
</body>
</html>";
        }
    }
}
