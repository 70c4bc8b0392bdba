/*
 * Takes pictures of the pane and reads the page as text for the model. ScreenshotAsync asks the
 * page for its viewport size, captures a JPEG through Page.captureScreenshot (shrinking it until
 * it fits a size budget) and records LastScreenshotScale, which ClickAsync in the input half uses
 * to turn picture points into page points. ReadPageAsync and FindAsync each send TreeScript with
 * one call appended to it, run through EvaluateValueAsync, and return whatever text the script
 * builds. The registry TreeScript keeps on the page's window hands out refs that ClickAsync and
 * TypeAsync later resolve with the same script, so a ref stays valid across separate evaluations
 * until its element leaves the document. Events lists what PrepareAsync subscribes to for each
 * pane generation.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Tools.Preview;

public sealed partial class BrowserSession
{
    /// <summary>One screenshot, as JPEG and at most 1280 pixels wide. Retried at lower quality and smaller if it
    /// still came out over the image budget.</summary>
    public async Task<PreviewScreenshot> ScreenshotAsync(CancellationToken ct)
    {
        // The page returns its CSS viewport and devicePixelRatio as a JSON array string, which
        // EvaluateValueAsync hands back unquoted, so it deserializes straight to doubles; a JSON
        // null falls back to 1280x800 at ratio 1, while a script failure surfaces as
        // PreviewPaneException.
        var viewport = JsonSerializer.Deserialize<double[]>(await EvaluateValueAsync("JSON.stringify([innerWidth, innerHeight, devicePixelRatio])", ct).ConfigureAwait(false)) ?? [1280, 800, 1];
        var viewportWidth = viewport[0];
        var viewportHeight = viewport[1];
        // A missing, zero or negative ratio counts as 1, so the clip scale computed below can
        // never be divided by zero or turn negative.
        var deviceScaleFactor = viewport.Length > 2 && viewport[2] > 0 ? viewport[2] : 1;
        PreviewScreenshot? shot = null;
        // Attempts get cheaper in order: lower quality first, then a smaller scale. The loop stops
        // at the first one under budget; if none fits, the last shot (quality 35 at 0.4) is the
        // one returned.
        foreach (var (quality, scale) in new[] { (70, 1.0), (50, 1.0), (45, 0.6), (35, 0.4) })
        {
            // The width the picture should end up at: the viewport capped at 1280 and then
            // multiplied by this attempt's scale. For a 1920-wide viewport at scale 0.6 that is
            // min(1280, 1920) * 0.6 = 768.
            var viewportWidthLimit = Math.Min(1280, viewportWidth) * scale;
            var parameters = new JsonObject { ["format"] = "jpeg", ["quality"] = quality, ["fromSurface"] = true };
            // A clip is only added when the viewport in device pixels exceeds the target by more
            // than one pixel. Its scale is the target over that device width, rounded to four
            // places. A 375-wide phone viewport at ratio 3 is 1125 device pixels against a 375
            // limit, giving a scale of 0.3333, while a 1280-wide desktop at ratio 1 on the first
            // attempt is captured without a clip.
            if (viewportWidth * deviceScaleFactor > viewportWidthLimit + 1)
                parameters["clip"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["width"] = viewportWidth, ["height"] = viewportHeight, ["scale"] = Math.Round(viewportWidthLimit / (viewportWidth * deviceScaleFactor), 4) };
            // The response's data property holds the image as base64, and it is parsed before the
            // next attempt is tried.
            using var result = JsonDocument.Parse(await _pane.SendAsync("Page.captureScreenshot", parameters.ToJsonString(), ct).ConfigureAwait(false));
            var data = result.RootElement.GetProperty("data").GetString() ?? "";
            // The real pixel size comes from the JPEG's own frame header. An empty data string
            // decodes to an empty array, which JpegSize rejects, so the next line falls back to
            // the viewport size rounded to whole pixels.
            var size = JpegSize(Convert.FromBase64String(data));
            var (width, height) = size ?? ((int)Math.Round(viewportWidth), (int)Math.Round(viewportHeight));
            // Carries both sizes, the picture's and the viewport's, so a reader of the shot can
            // map between them.
            shot = new PreviewScreenshot("data:image/jpeg;base64," + data, width, height, viewportWidth, viewportHeight);
            // The budget counts the whole data URL, prefix included, in characters. Since base64
            // spends four characters on every three bytes, 190000 characters is roughly 142 KB of
            // JPEG.
            if (shot.DataUrl.Length <= 190000) break;
        }

        // Viewport width over picture width: a 1920-wide viewport shot at 768 pixels gives 2.5, so
        // ClickAsync turns a picked x of 100 into 250 on the page. A zero width gives 1 rather
        // than dividing by zero. The null-forgiving operator holds because the loop always runs at
        // least once.
        LastScreenshotScale = shot!.Width > 0 ? viewportWidth / shot.Width : 1;
        return shot;
    }

    /// <summary>An outline of what's on the page top to bottom, with a reference on every item: interactive
    /// elements always, headings and any other content-bearing element otherwise. The model reads this instead
    /// of guessing coordinates from a screenshot; the references are good until the page next changes, and a
    /// stale one says so rather than clicking something else.</summary>
    public async Task<string> ReadPageAsync(bool interactiveOnly, string? withinRef, int maxChars, CancellationToken ct)
        => await EvaluateValueAsync(Wrap(
            TreeScript
            + $"return __fenrefenOutline({Js(interactiveOnly)}, {Js(withinRef)}, {maxChars.ToString(CultureInfo.InvariantCulture)});"), ct).ConfigureAwait(false);

    /// <summary>Lines of the outline that contain the query, each with enough context to act on.</summary>
    public async Task<string> FindAsync(string query, CancellationToken ct)
        => await EvaluateValueAsync(Wrap(TreeScript + $"return __fenrefenFind({Js(query)});"), ct).ConfigureAwait(false);

    #region Shared page script

    // Put in front of every evaluation that touches the outline, so a ref handed out by one request means the
    // same element in the next. One registry per document, kept on the page's global object so it goes with the
    // document it indexes; one walk the outline and find both use.
    internal const string TreeScript = "const S = window.__fenrefenPreview || (window.__fenrefenPreview = { n: 0, byRef: new Map(), ofEl: new WeakMap() });\r\n"
        + "function refOf(el) { let r = S.ofEl.get(el); if (!r) { r = 'ref_' + (++S.n); S.ofEl.set(el, r); S.byRef.set(r, new WeakRef(el)); } return r; }\r\n"
        + "function byRef(r) { const w = S.byRef.get(r); const el = w && w.deref(); return el && el.isConnected ? el : null; }\r\n"
        + "const IMPLICIT = { A: 'link', BUTTON: 'button', TEXTAREA: 'textbox', SELECT: 'combobox', IMG: 'img', H1: 'heading', H2: 'heading', H3: 'heading', H4: 'heading', H5: 'heading', H6: 'heading',\r\n"
        + "  NAV: 'navigation', MAIN: 'main', HEADER: 'banner', FOOTER: 'contentinfo', FORM: 'form', UL: 'list', OL: 'list', LI: 'listitem', TABLE: 'table', TR: 'row', TD: 'cell', TH: 'columnheader',\r\n"
        + "  DIALOG: 'dialog', ASIDE: 'complementary', ARTICLE: 'article', OPTION: 'option', SUMMARY: 'button', LABEL: 'label', P: 'paragraph' };\r\n"
        + "function roleOf(el) {\r\n"
        + "  const r = el.getAttribute('role'); if (r) return r;\r\n"
        + "  if (el.tagName === 'INPUT') { const t = (el.type || 'text').toLowerCase(); return t === 'checkbox' ? 'checkbox' : t === 'radio' ? 'radio' : (t === 'button' || t === 'submit' || t === 'reset' || t === 'image') ? 'button' : t === 'range' ? 'slider' : t === 'hidden' ? null : 'textbox'; }\r\n"
        + "  if (el.tagName === 'A' && !el.hasAttribute('href')) return null;\r\n"
        + "  if (el.isContentEditable && el.getAttribute('contenteditable') !== null) return 'textbox';\r\n"
        + "  return IMPLICIT[el.tagName] || null;\r\n}\r\n"
        + "function isInteractive(el) {\r\n"
        + "  return el.matches('a[href],button,input:not([type=hidden]),textarea,select,summary,[role=button],[role=link],[role=checkbox],[role=radio],[role=tab],[role=menuitem],[role=switch],[role=option],[role=combobox],[role=textbox],[contenteditable=\"\"],[contenteditable=true],[tabindex]:not([tabindex=\"-1\"])') || typeof el.onclick === 'function';\r\n}\r\n"
        + "function isShown(el) { const s = getComputedStyle(el); if (s.display === 'none' || s.visibility === 'hidden') return false; const b = el.getBoundingClientRect(); return b.width > 0 || b.height > 0 || el.tagName === 'OPTION'; }\r\n"
        + "function clip(t, n) { t = (t || '').replace(/\\s+/g, ' ').trim(); return t.length > n ? t.slice(0, n) + '…' : t; }\r\n"
        + "function nameOf(el) {\r\n"
        + "  const a = el.getAttribute('aria-label'); if (a) return clip(a, 80);\r\n"
        + "  const lb = el.getAttribute('aria-labelledby'); if (lb) { const t = lb.split(/\\s+/).map(id => document.getElementById(id)).filter(Boolean).map(e => e.innerText).join(' '); if (t.trim()) return clip(t, 80); }\r\n"
        + "  if (el.labels && el.labels.length) return clip(Array.from(el.labels).map(l => l.innerText).join(' '), 80);\r\n"
        + "  if (el.tagName === 'IMG') return clip(el.alt || el.title, 80);\r\n"
        + "  if (el.tagName === 'INPUT' && /^(button|submit|reset)$/i.test(el.type)) return clip(el.value, 80);\r\n"
        + "  const own = clip(el.innerText || el.textContent, 80); if (own) return own;\r\n"
        + "  return clip(el.title || el.placeholder || '', 80);\r\n}\r\n"
        + "function details(el) {\r\n"
        + "  const d = [];\r\n"
        + "  if (el.tagName === 'A' && el.getAttribute('href')) d.push('href=' + clip(el.getAttribute('href'), 80));\r\n"
        + "  if ('value' in el && /^(INPUT|TEXTAREA|SELECT)$/.test(el.tagName) && !/^(button|submit|reset|checkbox|radio)$/i.test(el.type || '')) d.push('value=' + JSON.stringify(clip(el.value, 60)));\r\n"
        + "  if (el.placeholder) d.push('placeholder=' + JSON.stringify(clip(el.placeholder, 40)));\r\n"
        + "  if ('checked' in el && /^(checkbox|radio)$/i.test(el.type || '')) d.push(el.checked ? 'checked' : 'unchecked');\r\n"
        + "  if (el.disabled) d.push('disabled');\r\n"
        + "  if (/^H[1-6]$/.test(el.tagName)) d.push('level=' + el.tagName[1]);\r\n"
        + "  return d.length ? ' (' + d.join(', ') + ')' : '';\r\n}\r\n"
        + "function walk(root, interactiveOnly, visit) {\r\n"
        + "  function go(el, depth) {\r\n"
        + "    if (!(el instanceof Element) || !isShown(el)) return;\r\n"
        + "    if (/^(SCRIPT|STYLE|NOSCRIPT|TEMPLATE|HEAD)$/.test(el.tagName)) return;\r\n"
        + "    const role = roleOf(el); const inter = isInteractive(el);\r\n"
        + "    let next = depth;\r\n"
        + "    if (inter || (!interactiveOnly && role)) { visit(el, role || 'generic', depth, inter); next = depth + 1; }\r\n"
        + "    else if (!interactiveOnly) {\r\n"
        + "      for (const n of el.childNodes) if (n.nodeType === 3 && n.textContent.trim()) visit(n, 'text', depth, false);\r\n"
        + "    }\r\n"
        + "    if (inter && /^(BUTTON|A|SELECT|SUMMARY)$/.test(el.tagName)) return;\r\n"
        + "    for (const c of el.children) go(c, next);\r\n"
        + "    if (el.shadowRoot) for (const c of el.shadowRoot.children) go(c, next);\r\n  }\r\n  go(root, 0);\r\n}\r\n"
        + "function lineFor(node, role, depth) {\r\n"
        + "  const pad = '  '.repeat(depth);\r\n"
        + "  if (role === 'text') return pad + '- text ' + JSON.stringify(clip(node.textContent, 120));\r\n"
        + "  return pad + '- ' + role + (nameOf(node) ? ' ' + JSON.stringify(nameOf(node)) : '') + details(node) + ' [' + refOf(node) + ']';\r\n}\r\n"
        + "function __fenrefenOutline(interactiveOnly, within, maxChars) {\r\n"
        + "  const root = within ? byRef(within) : document.body;\r\n"
        + "  if (!root) return 'Error: ' + within + ' is no longer on the page; read the page again.';\r\n"
        + "  const out = []; let size = 0; let cut = false;\r\n"
        + "  walk(root, interactiveOnly, (n, role, depth) => { if (cut) return; const l = lineFor(n, role, depth); size += l.length + 1; if (size > maxChars) { cut = true; return; } out.push(l); });\r\n"
        + "  const head = 'Page: ' + document.title + ' (' + location.href + ')\\nViewport: ' + innerWidth + 'x' + innerHeight + '\\n';\r\n"
        + "  return head + (out.length ? out.join('\\n') : '(nothing ' + (interactiveOnly ? 'interactive ' : '') + 'on the page)') + (cut ? '\\n… cut at ' + maxChars + ' characters: read a part with ref, or use browser_find.' : '');\r\n}\r\n"
        + "function __fenrefenFind(query) {\r\n"
        + "  const q = query.toLowerCase(); const hits = [];\r\n"
        + "  walk(document.body, false, (n, role, depth) => { if (hits.length >= 20) return; const l = lineFor(n, role, 0); if (l.toLowerCase().includes(q)) hits.push(l); });\r\n"
        + "  return hits.length ? hits.join('\\n') : 'Nothing on the page matches \"' + query + '\".';\r\n}\r\n"
        + "function __fenrefenLocate(r) {\r\n"
        + "  const el = byRef(r); if (!el) return JSON.stringify({ error: r + ' is no longer on the page; read the page again for fresh refs.' });\r\n"
        + "  el.scrollIntoView({ block: 'center', inline: 'center', behavior: 'instant' });\r\n"
        + "  const b = el.getBoundingClientRect();\r\n"
        + "  if (b.width === 0 && b.height === 0) return JSON.stringify({ error: r + ' has no size on the page (hidden?).' });\r\n"
        + "  return JSON.stringify({ x: b.left + b.width / 2, y: b.top + b.height / 2, label: (roleOf(el) || el.tagName.toLowerCase()) + (nameOf(el) ? ' \"' + nameOf(el) + '\"' : '') });\r\n}\r\n"
        + "function __fenrefenFocus(r, clear, text) {\r\n"
        + "  const el = byRef(r); if (!el) return JSON.stringify({ error: r + ' is no longer on the page; read the page again for fresh refs.' });\r\n"
        + "  el.scrollIntoView({ block: 'center', behavior: 'instant' });\r\n"
        + "  if (el.tagName === 'SELECT') {\r\n"
        + "    const opt = Array.from(el.options).find(o => o.value === text || o.text.trim() === text.trim());\r\n"
        + "    if (!opt) return JSON.stringify({ error: 'that list has no option \"' + text + '\". Options: ' + Array.from(el.options).map(o => o.text.trim()).join(', ') });\r\n"
        + "    el.value = opt.value; el.dispatchEvent(new Event('input', { bubbles: true })); el.dispatchEvent(new Event('change', { bubbles: true }));\r\n"
        + "    return JSON.stringify({ done: 'Selected \"' + opt.text.trim() + '\" in ' + r + '.' });\r\n  }\r\n"
        + "  el.focus();\r\n"
        + "  if (clear) { if (typeof el.select === 'function' && 'value' in el) el.select(); else { const s = getSelection(); s.selectAllChildren(el); } }\r\n"
        + "  else if ('value' in el && typeof el.setSelectionRange === 'function') { try { const n = el.value.length; el.setSelectionRange(n, n); } catch (e) {} }\r\n"
        + "  return JSON.stringify({ ok: true });\r\n}\r\n";

    /// <summary>
    /// PrepareAsync subscribes to each of these once per pane generation, and it also sends
    /// Runtime.enable, Log.enable, Network.enable and Page.enable. Each name here belongs to one of
    /// those four domains.
    /// </summary>
    private static readonly string[] Events = ["Runtime.consoleAPICalled", "Runtime.exceptionThrown", "Log.entryAdded", "Network.requestWillBeSent", "Network.responseReceived", "Network.loadingFailed", "Page.frameNavigated"];

    #endregion
}
