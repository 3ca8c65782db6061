using System.Text.Json;

namespace LanroNo;

/// Page-side logic for the agent's own browser. <see cref="AgentBrowser"/> runs these through
/// CoreWebView2.ExecuteScriptAsync, so the model sees a page as text and never as pixels.
internal static class AgentBrowserScripts
{
    /// Serializes the page into text, tagging every interactive element with a ref the model can
    /// act on. Modelled on Playwright's accessibility snapshot: roles and names, never markup.
    private const string SnapshotScript = """
        (() => {
          const MAX_CHARS = __MAX_CHARS__;
          const SKIP = new Set(['SCRIPT','STYLE','NOSCRIPT','TEMPLATE','CANVAS','IFRAME','OBJECT','EMBED','HEAD','svg','SVG']);
          const ROLES = new Set(['button','link','tab','menuitem','menuitemcheckbox','menuitemradio','checkbox','radio','switch','option','combobox','textbox','searchbox','slider','treeitem']);
          for (const el of document.querySelectorAll('[data-kv-ref]')) el.removeAttribute('data-kv-ref');

          let counter = 0, out = '', truncated = false;
          const emit = (s) => {
            if (truncated) return;
            if (out.length + s.length > MAX_CHARS) { out += s.slice(0, MAX_CHARS - out.length); truncated = true; }
            else out += s;
          };
          // Private-use code points are icon-font glyphs (Fluent, Material, Font Awesome): an icon button's
          // "text" is one of these, and it reads to the agent as an empty name.
          const clean = (s) => (s || '').replace(/[\uE000-\uF8FF]/g, '').replace(/\s+/g, ' ').trim();

          const roleOf = (el) => {
            const r = el.getAttribute('role');
            if (r && ROLES.has(r)) return r;
            switch (el.tagName) {
              case 'A': return el.hasAttribute('href') ? 'link' : null;
              case 'BUTTON': case 'SUMMARY': return 'button';
              case 'SELECT': return 'select';
              case 'TEXTAREA': return 'textbox';
              case 'INPUT': {
                const t = (el.getAttribute('type') || 'text').toLowerCase();
                if (t === 'hidden') return null;
                if (['button','submit','reset','image'].includes(t)) return 'button';
                if (t === 'checkbox' || t === 'radio') return t;
                return 'input';
              }
            }
            if (el.isContentEditable && !(el.parentElement && el.parentElement.isContentEditable)) return 'textbox';
            return null;
          };

          const fieldName = (el) => {
            if (el.labels && el.labels.length) return clean(el.labels[0].innerText);
            return clean(el.getAttribute('aria-label') || el.getAttribute('placeholder') || el.getAttribute('title') || el.getAttribute('name') || '');
          };
          // First candidate that is non-empty AFTER cleaning: a whitespace-only innerText is truthy and
          // would otherwise hide the value or aria-label behind it.
          const controlName = (el) => {
            const img = el.querySelector && el.querySelector('img[alt]');
            return [el.getAttribute('aria-label'), el.innerText, el.value, el.getAttribute('title'),
                    el.getAttribute('alt'), img && img.getAttribute('alt')].map(clean).find(Boolean) || '';
          };

          const describe = (el, role) => {
            const ref = 'e' + (++counter);
            el.setAttribute('data-kv-ref', ref);
            const parts = [ref, role];
            const isField = ['input','textbox','select','checkbox','radio','combobox','searchbox'].includes(role);
            const name = (isField ? fieldName(el) || controlName(el) : controlName(el)).slice(0, 100);
            if (name) parts.push(JSON.stringify(name));
            if (el.tagName === 'INPUT') {
              const t = (el.getAttribute('type') || 'text').toLowerCase();
              if (!['text','submit','button','checkbox','radio'].includes(t)) parts.push('type=' + t);
              if (role === 'input' && t !== 'password' && el.value) parts.push('value=' + JSON.stringify(el.value.slice(0, 80)));
              if (el.checked) parts.push('checked');
            }
            if (el.tagName === 'TEXTAREA' && el.value) parts.push('value=' + JSON.stringify(el.value.slice(0, 80)));
            if (el.tagName === 'SELECT') {
              const opts = [...el.options].slice(0, 20).map(o => (o.selected ? '*' : '') + clean(o.text));
              parts.push('options=' + JSON.stringify(opts));
            }
            if (role === 'link') {
              const href = el.getAttribute('href');
              if (href && !href.startsWith('javascript:')) parts.push('-> ' + href.slice(0, 160));
            }
            if (el.disabled || el.getAttribute('aria-disabled') === 'true') parts.push('disabled');
            if (el.getAttribute('aria-expanded')) parts.push('expanded=' + el.getAttribute('aria-expanded'));
            return '[' + parts.join(' ') + ']';
          };

          const walkChildren = (el) => {
            if (el.tagName === 'SLOT') { for (const n of el.assignedNodes({ flatten: true })) walk(n); return; }
            for (const n of (el.shadowRoot ? el.shadowRoot.childNodes : el.childNodes)) walk(n);
          };

          function walk(node) {
            if (truncated) return;
            if (node.nodeType === 3) { const t = node.nodeValue.replace(/\s+/g, ' '); if (t.trim()) emit(t); return; }
            if (node.nodeType !== 1) return;
            const el = node, tag = el.tagName;
            if (SKIP.has(tag)) return;
            if (el.hasAttribute('data-kv-walked')) return; // an open menu/dialog, already written first
            if (el.hidden || el.getAttribute('aria-hidden') === 'true') return;
            const cs = getComputedStyle(el);
            if (cs.display === 'none' || cs.visibility === 'hidden') return;

            const role = roleOf(el);
            if (role) { emit(' ' + describe(el, role) + ' '); return; }

            if (tag === 'IMG') { const alt = clean(el.getAttribute('alt')); if (alt) emit(' [image ' + JSON.stringify(alt.slice(0, 100)) + '] '); return; }
            if (tag === 'BR') { emit('\n'); return; }
            if (tag === 'TD' || tag === 'TH') { emit(' | '); walkChildren(el); return; }

            const block = !cs.display.startsWith('inline') && cs.display !== 'contents';
            if (block) emit('\n');
            const heading = /^H([1-6])$/.exec(tag);
            if (heading) emit('#'.repeat(+heading[1]) + ' ');
            else if (tag === 'LI') emit('- ');
            walkChildren(el);
            if (block) emit('\n');
          }

          // Open menus and dialogs first. Web apps render them in a layer appended to the END of <body>,
          // where the character cap cuts them off on any long page (a document list's file menu, with its
          // Download item, never reached the agent) — and they are exactly what the agent just opened.
          // Standard ARIA roles, so this holds for any site that marks its popups properly.
          // ARIA-marked popups, plus the HTML-native ones: an open <dialog> and the Popover API.
          let OVERLAY = '[role=menu],[role=dialog],[role=alertdialog],[aria-modal="true"],dialog[open]';
          try { document.querySelector(':popover-open'); OVERLAY += ',:popover-open'; } catch { /* no Popover API */ }
          const overlays = [...document.querySelectorAll(OVERLAY)].filter(el => {
            if (el.parentElement && el.parentElement.closest(OVERLAY)) return false; // outermost only
            const cs = getComputedStyle(el);
            if (cs.display === 'none' || cs.visibility === 'hidden') return false;
            const r = el.getBoundingClientRect();
            return r.width > 0 && r.height > 0;
          });
          for (const el of overlays) {
            emit('\n## Open ' + (el.getAttribute('role') === 'menu' ? 'menu' : 'dialog') + '\n');
            walk(el);
            el.setAttribute('data-kv-walked', '');
          }
          if (overlays.length) emit('\n## Page\n');
          if (document.body) walk(document.body);
          for (const el of document.querySelectorAll('[data-kv-walked]')) el.removeAttribute('data-kv-walked');
          const text = out.split('\n').map(l => l.replace(/[ \t]+/g, ' ').trim()).filter((l, i, a) => l || (i > 0 && a[i - 1])).join('\n').trim();
          return {
            url: location.href,
            title: document.title,
            visibility: document.visibilityState,
            elements: counter,
            openOverlays: overlays.length,
            // A sign-in page is the user's job, not the agent's; flag it so the agent hands over.
            signInForm: !!document.querySelector('input[type=password]'),
            truncated,
            text,
          };
        })()
        """;

    /// Acts on one element by ref. Plain DOM events rather than synthesized input: the browser
    /// stays unfocused on a visible monitor and the user's own mouse stays theirs, so coordinates
    /// and OS-level keystrokes are out. Refs are read with an attribute lookup, never spliced into
    /// markup, because page content is attacker-controlled.
    ///
    /// Returns { error } when the action is unsafe or impossible; a successful action may still
    /// navigate away and tear the page down before this returns.
    private const string ActScript = """
        (ref, action, text, consent) => {
          const el = document.querySelector('[data-kv-ref="' + ref + '"]');
          if (!el) return { error: 'No element ' + ref + ' on the current page. Refs change with every snapshot and navigation; use the latest snapshot.' };

          const tag = el.tagName;
          const type = (el.getAttribute('type') || '').toLowerCase();
          if (type === 'password') return { error: 'You never enter passwords. Call browse_show so the user can sign in themselves, then wait for them.' };
          if (type === 'file') return { error: 'The agent browser does not upload files.' };
          if (el.disabled) return { error: ref + ' is disabled.' };

          const form = el.form || el.closest('form');
          const isSearchForm = !!form && (
            !!form.querySelector('input[type=search]') || !!form.closest('[role=search]') || form.getAttribute('role') === 'search' ||
            (form.hasAttribute('method') && form.getAttribute('method').toLowerCase() === 'get'));
          const isSubmitter = (tag === 'BUTTON' && (type === '' || type === 'submit') && !!el.form) ||
                              (tag === 'INPUT' && (type === 'submit' || type === 'image'));
          // Every name the control goes by, icon glyphs stripped. All of them are checked: an icon-only
          // Send button's visible "text" is a glyph, and its real name is only in aria-label or title.
          const names = [el.getAttribute('aria-label'), el.innerText, el.value, el.getAttribute('title')]
            .map(s => (s || '').replace(/[\uE000-\uF8FF]/g, '').replace(/\s+/g, ' ').trim()).filter(Boolean);
          const label = names[0] || '';
          const COMMITTING = /\b(buy|pay|purchase|order|checkout|subscribe|unsubscribe|sign ?up|register|send|reply|forward|submit|post|publish|share|invite|delete|remove|discard|archive|move|confirm|transfer|book|donate|accept|decline|approve|reject)\b/i;
          const committingName = names.find(n => COMMITTING.test(n));

          // A search field is the one place Enter is harmless by construction.
          const role = el.getAttribute('role');
          const isSearchField = isSearchForm || type === 'search' || role === 'searchbox' || role === 'combobox' || !!el.closest('[role=search]');
          const key = text || 'Enter';
          // Keys that move around rather than do something. Web apps bind the rest to real actions
          // (Delete deletes the selected mail, Ctrl+Enter sends it), so everything else needs consent.
          const NAVIGATION_KEYS = ['Tab', 'Escape', 'ArrowUp', 'ArrowDown', 'ArrowLeft', 'ArrowRight', 'PageUp', 'PageDown', 'Home', 'End'];

          const reasons = [];
          if (action === 'click' && isSubmitter && !isSearchForm) reasons.push('it submits a form');
          if (action === 'click' && committingName) reasons.push('the control is labelled "' + committingName.slice(0, 60) + '"');
          if (action === 'press' && !NAVIGATION_KEYS.includes(key) && !(key === 'Enter' && isSearchField))
            reasons.push(key === 'Enter' ? 'Enter here can submit or send' : 'web apps bind "' + key + '" to actions');
          if ((action === 'click' || action === 'press') && form && form.querySelector('input[type=password]')) reasons.push('the form has a password field');
          if (reasons.length && !consent) {
            return {
              requiresConsent: true,
              ref, action, label: label.slice(0, 80), reasons,
              message: 'This could commit something on the user\'s behalf (' + reasons.join('; ') + '). Ask the user first; re-call with consent: true only once they agree.',
            };
          }

          el.scrollIntoView({ block: 'center', inline: 'center' });
          const fire = (name) => el.dispatchEvent(new Event(name, { bubbles: true }));
          const setNative = (value) => {
            const proto = tag === 'TEXTAREA' ? HTMLTextAreaElement.prototype : tag === 'SELECT' ? HTMLSelectElement.prototype : HTMLInputElement.prototype;
            Object.getOwnPropertyDescriptor(proto, 'value').set.call(el, value);
          };

          switch (action) {
            case 'click':
              el.focus({ preventScroll: true });
              el.click();
              return { ok: true };
            case 'type':
              el.focus({ preventScroll: true });
              if (el.isContentEditable) {
                document.execCommand('selectAll', false);
                document.execCommand('insertText', false, text);
              } else if (tag === 'INPUT' || tag === 'TEXTAREA') {
                setNative(text);
                fire('input');
                fire('change');
              } else {
                return { error: ref + ' is not a text field.' };
              }
              return { ok: true };
            case 'select': {
              if (tag !== 'SELECT') return { error: ref + ' is not a dropdown; click it instead.' };
              const option = [...el.options].find(o => o.value === text) ||
                             [...el.options].find(o => o.text.trim().toLowerCase() === text.trim().toLowerCase());
              if (!option) return { error: 'No option "' + text + '". Options: ' + [...el.options].map(o => o.text.trim()).join(', ') };
              setNative(option.value);
              fire('input');
              fire('change');
              return { ok: true };
            }
            case 'press': {
              el.focus({ preventScroll: true });
              const init = { key, code: key, bubbles: true, cancelable: true, keyCode: key === 'Enter' ? 13 : 0, which: key === 'Enter' ? 13 : 0 };
              const notCancelled = el.dispatchEvent(new KeyboardEvent('keydown', init));
              el.dispatchEvent(new KeyboardEvent('keypress', init));
              el.dispatchEvent(new KeyboardEvent('keyup', init));
              // Synthetic key events never trigger a browser's implicit form submission; do it explicitly.
              if (notCancelled && key === 'Enter' && form && tag === 'INPUT') form.requestSubmit();
              return { ok: true };
            }
            case 'hover': {
              // Only locates the element: the host then moves the page's own pointer there, because a
              // script event cannot trigger CSS :hover, which is how most pages reveal row actions.
              const r = el.getBoundingClientRect();
              return { ok: true, x: r.left + r.width / 2, y: r.top + r.height / 2 };
            }
            case 'rightclick': {
              // Opens the context menu a page attaches to an element, where it has one.
              const r = el.getBoundingClientRect();
              el.dispatchEvent(new MouseEvent('contextmenu', {
                bubbles: true, cancelable: true, view: window, button: 2, buttons: 2,
                clientX: r.left + r.width / 2, clientY: r.top + r.height / 2,
              }));
              return { ok: true };
            }
            case 'scroll':
              return { ok: true };
          }
          return { error: 'Unknown action ' + action };
        }
        """;

    public static string Snapshot(int maxChars) => SnapshotScript.Replace("__MAX_CHARS__", maxChars.ToString());

    public static string Act(string elementRef, string action, string text, bool consent) =>
        $"({ActScript})({JsonSerializer.Serialize(elementRef)},{JsonSerializer.Serialize(action)},{JsonSerializer.Serialize(text)},{(consent ? "true" : "false")})";
}
