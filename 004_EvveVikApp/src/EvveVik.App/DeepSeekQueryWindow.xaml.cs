/*
 * Hosts a WebView2 browser on one of two chat sites, waits for the user to sign in, and binds one
 * conversation into which a manual text file bundled with the app is uploaded. Typed questions are
 * relayed into that conversation and the replies are read back from the page. At startup the
 * manual is copied to a local data folder and hashed. A per-provider state file keeps the hash of
 * the last successful upload and the conversation URL, so an upload repeats only when the hash
 * changes or no conversation is bound. After sign-in, injected page scripts strip the site down to
 * its chat box, and navigation guards keep the browser on the bound conversation. The flags
 * _uploading, _asking, _internalMode and _restoringFixedConversation coordinate the async
 * handlers, which resume on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace EvveVik.App;

public partial class DeepSeekQueryWindow : Window
{
    /// <summary>
    /// Start pages for the two providers. ProviderHome picks one of them, and
    /// NavigateToCurrentProvider falls back to it when the saved conversation does not belong to
    /// the current provider's host.
    /// </summary>
    private static readonly Uri DeepSeekUri = new("https://chat.deepseek.com/");
    private static readonly Uri DoubaoUri = new("https://www.doubao.com/chat/");
    /// <summary>
    /// These provider-dependent properties compare against the exact lowercase string "doubao". Any
    /// other value of _provider, including the default, selects DeepSeek.
    /// </summary>
    private string ProviderName => _provider == "doubao" ? "豆包" : "DeepSeek";
    private Uri ProviderHome => _provider == "doubao" ? DoubaoUri : DeepSeekUri;
    /// <summary>
    /// Each provider has its own state file in the same folder, so switching providers leaves the
    /// other provider's saved hash and conversation URL untouched. The preference file below is
    /// shared by both.
    /// </summary>
    private string StatePath => Path.Combine(_dataDirectory, _provider == "doubao" ? "state-doubao.json" : "state.json");
    private string ProviderPreferencePath => Path.Combine(_dataDirectory, "selected-provider.txt");
    /// <summary>
    /// Folder for the extracted manual, the state files, the provider preference and the upload
    /// diagnostic dumps. Window_Loaded creates it before anything here is read or written.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVik", "DeepSeekKnowledge");
    private string _provider = "deepseek";
    private string _documentPath = string.Empty;
    /// <summary>
    /// _documentHash is the SHA-256 of the manual extracted at this start. _savedHash is the hash
    /// recorded after the last successful upload. A mismatch, or an empty saved conversation,
    /// triggers a new upload once sign-in is detected.
    /// </summary>
    private string _documentHash = string.Empty;
    private string _savedHash = string.Empty;
    /// <summary>
    /// Absolute URL of the conversation that holds the uploaded manual. While it is empty or
    /// unparsable, the NavigationStarting guard, the in-page guard and EnsureFixedConversationAsync
    /// all do nothing.
    /// </summary>
    private string _savedConversation = string.Empty;
    /// <summary>
    /// While _uploading is true, further uploads, questions and provider switches are refused. The
    /// C# navigation guard also stands aside so the upload steps can move the page.
    /// </summary>
    private bool _uploading;
    /// <summary>
    /// Becomes true once an editor is found after sign-in. Until then the login timer keeps polling
    /// and the navigation guard stays inactive.
    /// </summary>
    private bool _internalMode;
    private bool _asking;
    /// <summary>
    /// Text and time of the last question that was actually sent. AskAsync uses them to refuse an
    /// identical resend within two minutes.
    /// </summary>
    private string _lastSentQuestion = string.Empty;
    private DateTime _lastSentAt;
    /// <summary>
    /// Set only while EnsureFixedConversationAsync itself sets Browser.Source, so
    /// Browser_NavigationStarting lets that navigation through instead of cancelling it.
    /// </summary>
    private bool _restoringFixedConversation;
    /// <summary>
    /// Runs the sign-in check every two seconds. It is stopped on entering internal mode and on
    /// close, and restarted after a provider switch.
    /// </summary>
    private readonly DispatcherTimer _loginTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    public DeepSeekQueryWindow()
    {
        InitializeComponent();
        Loaded += Window_Loaded;
        _loginTimer.Tick += LoginTimer_Tick;
        // Stopping the timer on close means no further sign-in checks are queued after the window
        // is gone.
        Closed += (_, _) => _loginTimer.Stop();
    }

    /// <summary>
    /// Order matters here. The data folder must exist before the preference, the manual and the
    /// state are touched. The provider must be known before LoadState picks its state file. The
    /// WebView2 environment must be ready before handlers are attached and the first navigation
    /// starts. Any exception stops the remaining setup and is reported by ShowOpenError.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            LoadProviderPreference();
            PrepareEmbeddedDocument();
            LoadState();
            // A fixed user-data folder lets WebView2 keep cookies and saved passwords between
            // runs, so a signed-in session can survive a restart.
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveVik", "DeepSeekWebProfile");
            Directory.CreateDirectory(profile);
            var env = await CoreWebView2Environment.CreateAsync(null, profile);
            await Browser.EnsureCoreWebView2Async(env);
            Browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            Browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
            Browser.CoreWebView2.NavigationStarting += Browser_NavigationStarting;
            // On every content load, once in internal mode, the browser is hidden unless the URL
            // contains "login" or "sign", so sign-in pages remain usable. The visibility change is
            // queued on the dispatcher, and ApplyFocusedChatModeAsync later makes the browser
            // visible again.
            Browser.CoreWebView2.ContentLoading += (_, _) =>
            {
                var current = Browser.Source?.AbsoluteUri ?? string.Empty;
                if (_internalMode && !current.Contains("login", StringComparison.OrdinalIgnoreCase) && !current.Contains("sign", StringComparison.OrdinalIgnoreCase))
                    Dispatcher.BeginInvoke(() => Browser.Visibility = Visibility.Hidden);
                else
                    Dispatcher.BeginInvoke(() => Browser.Visibility = Visibility.Visible);
            };
            NavigateToCurrentProvider();
            _loginTimer.Start();
        }
        catch (Exception ex) { ShowOpenError(ex); }
    }

    /// <summary>
    /// Copies the manual out of the application resources into the data folder on every start,
    /// overwriting any earlier copy, because DOM.setFileInputFiles needs a real file path. The hash
    /// is taken from the written file, so _documentHash changes only when the bundled text changes.
    /// A missing resource throws, and the throw lands in Window_Loaded's catch.
    /// </summary>
    private void PrepareEmbeddedDocument()
    {
        _documentPath = Path.Combine(_dataDirectory, "佳为软件说明书.txt");
        var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/佳为软件说明书.txt"))
            ?? throw new InvalidOperationException("程序内未找到佳为软件说明书。");
        using (resource.Stream)
        using (var target = File.Create(_documentPath))
            resource.Stream.CopyTo(target);
        using var stream = File.OpenRead(_documentPath);
        _documentHash = Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// A missing file leaves both fields as they were. Unreadable JSON, or a property that is not a
    /// string, clears both fields, which forces a new upload and drops the binding. An absent
    /// property yields an empty string.
    /// </summary>
    private void LoadState()
    {
        var statePath = StatePath;
        if (!File.Exists(statePath)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(statePath));
            _savedHash = doc.RootElement.TryGetProperty("documentHash", out var h) ? h.GetString() ?? string.Empty : string.Empty;
            _savedConversation = doc.RootElement.TryGetProperty("conversationUrl", out var c) ? c.GetString() ?? string.Empty : string.Empty;
        }
        catch { _savedHash = _savedConversation = string.Empty; }
    }

    /// <summary>
    /// Any file content other than "doubao" (after trimming and lower-casing), or no file at all,
    /// selects DeepSeek. Selecting the matching ComboBoxItem raises SelectionChanged. That handler
    /// returns at once because _provider already equals the item's tag.
    /// </summary>
    private void LoadProviderPreference()
    {
        try
        {
            var provider = File.Exists(ProviderPreferencePath)
                ? File.ReadAllText(ProviderPreferencePath).Trim().ToLowerInvariant()
                : string.Empty;
            _provider = provider == "doubao" ? "doubao" : "deepseek";
            foreach (var item in ProviderSelector.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), _provider, StringComparison.OrdinalIgnoreCase))
                {
                    ProviderSelector.SelectedItem = item;
                    break;
                }
            }
        }
        catch
        {
            _provider = "deepseek";
        }
    }

    private void SaveProviderPreference()
    {
        // A failed write is ignored, and the next start falls back to whatever the file held
        // before, or to DeepSeek.
        try { File.WriteAllText(ProviderPreferencePath, _provider); }
        catch { }
    }

    /// <summary>
    /// A failed navigation only updates the status line. A URL containing "sign" or "login" counts
    /// as a sign-in page: internal mode is dropped and the page stays visible. Any other page runs
    /// sign-in detection and, in internal mode, the restyling again, because a newly loaded
    /// document no longer carries the injected styles.
    /// </summary>
    private async void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess) { LoginStatusText.Text = "网页加载失败，请检查网络后刷新。"; return; }
        var url = Browser.Source?.AbsoluteUri ?? string.Empty;
        if (url.Contains("sign", StringComparison.OrdinalIgnoreCase) || url.Contains("login", StringComparison.OrdinalIgnoreCase))
        {
            _internalMode = false;
            Browser.Visibility = Visibility.Visible;
            ManualUpdateButton.Visibility = Visibility.Collapsed;
            LoginStatusText.Text = $"请先登录{ProviderName}；登录成功后自动进入佳为软件对话。";
        }
        else
        {
            await DetectLoginAndEnterAsync();
            if (_internalMode) await ApplyFocusedChatModeAsync();
        }
    }

    /// <summary>
    /// The guard is active only after sign-in, outside uploads, outside
    /// EnsureFixedConversationAsync's own navigation, and when a bound URL exists. Navigations to
    /// other hosts pass through. Example: bound path /chat/s/abc and a click toward / on the same
    /// domain is cancelled, and the browser is sent back to the bound conversation.
    /// </summary>
    private void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!_internalMode || _uploading || _restoringFixedConversation) return;
        if (!Uri.TryCreate(_savedConversation, UriKind.Absolute, out var fixedConversation)) return;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)) return;
        if (!target.Host.Contains(_provider == "doubao" ? "doubao.com" : "deepseek.com", StringComparison.OrdinalIgnoreCase)) return;
        if (IsSameConversation(target, fixedConversation)) return;
        e.Cancel = true;
        // The return trip is queued on the dispatcher rather than awaited here. The handler
        // therefore completes with Cancel set before EnsureFixedConversationAsync starts its own
        // navigation.
        _ = Dispatcher.BeginInvoke(async () => await EnsureFixedConversationAsync());
    }

    /// <summary>
    /// Each tick returns immediately once internal mode is on; the timer is also stopped then.
    /// </summary>
    private async void LoginTimer_Tick(object? sender, EventArgs e) => await DetectLoginAndEnterAsync();

    /// <summary>
    /// Sign-in is inferred from the page having a textarea or contenteditable element.
    /// providerAtStart is rechecked after every await, so a provider switch mid-check abandons this
    /// run instead of applying one provider's page results to the other. Any exception is
    /// swallowed, and the next timer tick or navigation simply tries again.
    /// </summary>
    private async Task DetectLoginAndEnterAsync()
    {
        if (_internalMode || Browser.CoreWebView2 == null) return;
        var providerAtStart = _provider;
        try
        {
            // ExecuteScriptAsync returns the result as JSON text, so a boolean true arrives as the
            // string "true".
            var hasEditor = await Browser.ExecuteScriptAsync("!!(document.querySelector('textarea')||document.querySelector('[contenteditable]'))");
            if (providerAtStart != _provider) return;
            if (!string.Equals(hasEditor, "true", StringComparison.OrdinalIgnoreCase)) return;

            var location = await GetBrowserLocationAsync();
            // On the provider's start page, an existing conversation is looked for in the sidebar
            // before falling back to the saved URL.
            if (IsProviderHome(location))
            {
                if (providerAtStart != _provider) return;
                // Both scripts click the first chat link whose text or title matches the keyword
                // pattern. They differ only in which links qualify: for Doubao any /chat/ link
                // except /chat itself, and for DeepSeek only /chat/s/ links.
                var openBoundConversation = _provider == "doubao"
                    ? "(()=>{const links=[...document.querySelectorAll('a[href*=\"/chat/\"]')].filter(a=>!/^\\/chat\\/?$/.test(new URL(a.href,location.href).pathname));const target=links.find(a=>/valvimex|说明书|POS/i.test(a.innerText||a.title||''));if(target){target.click();return true;}return false;})()"
                    : "(()=>{const links=[...document.querySelectorAll('a[href*=\"/chat/s/\"]')];const target=links.find(a=>/valvimex|说明书|POS/i.test(a.innerText||a.title||''));if(target){target.click();return true;}return false;})()";
                await Browser.ExecuteScriptAsync(openBoundConversation);
                // A fixed 1.8-second wait lets the click navigate. If the URL is still the start
                // page, the previously saved conversation URL is kept.
                await Task.Delay(1800);
                if (providerAtStart != _provider) return;
                var newLocation = await GetBrowserLocationAsync();
                if (!IsProviderHome(newLocation)) _savedConversation = newLocation!.AbsoluteUri;
            }

            if (providerAtStart != _provider) return;
            // With the timer stopped, later detection runs only from NavigationCompleted, and only
            // after internal mode has been dropped again.
            _internalMode = true;
            _loginTimer.Stop();
            LoginBrowserPanel.Visibility = Visibility.Visible;
            LoginBrowserPanel.IsHitTestVisible = true;
            LoginBrowserPanel.RenderTransform = Transform.Identity;
            LoginHeader.Visibility = Visibility.Visible;
            ManualUpdateButton.Visibility = Visibility.Visible;
            LoginStatusText.Text = $"已进入{ProviderName}佳为软件固定对话";
            QuestionPanel.Visibility = Visibility.Collapsed;
            await EnsureSmartSearchOffAsync();
            await ApplyFocusedChatModeAsync();
            // Upload when the manual changed since the last successful upload or no conversation
            // is bound. Otherwise the existing binding is reused as it is.
            if (_savedHash != _documentHash || string.IsNullOrWhiteSpace(_savedConversation))
                await TryUploadDocumentAsync();
        }
        catch { }
    }

    /// <summary>
    /// Injects per-provider page scripts that reduce the site to its chat editor. A finally block
    /// makes the browser visible again even if a script call throws. The Doubao branch returns
    /// early, and the code after it handles DeepSeek only.
    /// </summary>
    private async Task ApplyFocusedChatModeAsync()
    {
        if (Browser.CoreWebView2 == null) return;
        Browser.Visibility = Visibility.Hidden;
        if (_provider == "doubao")
        {
            // Up to five rounds. Each sends an Escape press through the DevTools protocol and
            // clicks the collapse-sidebar button. If that button is absent and the page shows
            // new-chat text, it clicks the rightmost small button in the top band between 25% and
            // 45% of the width. The loop stops once an editor exists. A full round waits
            // 180+350+450 = 980 ms.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyDown\",\"key\":\"Escape\",\"code\":\"Escape\",\"windowsVirtualKeyCode\":27,\"nativeVirtualKeyCode\":27}");
                await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyUp\",\"key\":\"Escape\",\"code\":\"Escape\",\"windowsVirtualKeyCode\":27,\"nativeVirtualKeyCode\":27}");
                await Task.Delay(180);
                await Browser.ExecuteScriptAsync("(()=>{const all=[...document.querySelectorAll('button,[role=button],[aria-label],[title]')];const b=all.find(x=>/收起侧栏/.test((x.getAttribute('aria-label')||'')+' '+(x.title||'')+' '+(x.innerText||'')));if(b){b.click();return true;}const candidates=all.filter(x=>{const r=x.getBoundingClientRect();const t=(x.getAttribute('aria-label')||'')+' '+(x.title||'')+' '+(x.innerText||'');return r.top<130&&r.left>innerWidth*.25&&r.left<innerWidth*.45&&r.width<90&&r.height<90&&!/搜索|新对话|新工作/.test(t);}).sort((a,b)=>b.getBoundingClientRect().left-a.getBoundingClientRect().left);const fallback=candidates[0];if(fallback&&/新工作任务|新对话/.test(document.body.innerText||'')){fallback.click();return true;}return false;})()");
                await Task.Delay(350);
                if (string.Equals(await Browser.ExecuteScriptAsync("!!(document.querySelector('textarea')||document.querySelector('[contenteditable]'))"), "true", StringComparison.OrdinalIgnoreCase)) break;
                await Task.Delay(450);
            }

            try
            {
                // 整理期间先隐藏避免旧界面闪烁。
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    // The script takes the widest visible editor and pins its largest qualifying
                    // ancestor full-screen: left > 120 px, wider than 48%, taller than 55%. It
                    // hides tall left-side blocks outside that pane, buttons outside the composer,
                    // and listed feature buttons, then relabels the first short heading. keepClean
                    // repeats the hiding, keeping only send, submit, two skill ids and the listed
                    // generation buttons. A MutationObserver throttled to 100 ms and a 600 ms
                    // interval rerun it. Both are stored on window so repeat calls do not stack.
                    // The script returns false while no editor is visible.
                    if (string.Equals(await Browser.ExecuteScriptAsync(@"(()=>{
  const visible=e=>{const r=e.getBoundingClientRect(),s=getComputedStyle(e);return r.width>100&&r.height>30&&s.display!=='none'&&s.visibility!=='hidden';};
  const editors=[...document.querySelectorAll('textarea,[contenteditable]')].filter(visible);
  if(!editors.length)return false;
  const editor=editors.sort((a,b)=>b.getBoundingClientRect().width-a.getBoundingClientRect().width)[0];
  const ancestors=[]; for(let n=editor;n&&n!==document.body;n=n.parentElement){const r=n.getBoundingClientRect();if(r.left>120&&r.width>innerWidth*.48&&r.height>innerHeight*.55)ancestors.push(n);}
  const pane=ancestors.sort((a,b)=>{const ar=a.getBoundingClientRect(),br=b.getBoundingClientRect();return br.width*br.height-ar.width*ar.height;})[0];
  let style=document.getElementById('jw-doubao-focus-style');
  if(!style){style=document.createElement('style');style.id='jw-doubao-focus-style';document.head.appendChild(style);}
  style.textContent=`
    .jw-doubao-hide{display:none!important;visibility:hidden!important;pointer-events:none!important}
  `;
  if(pane){pane.id='jw-doubao-chat-pane';pane.style.setProperty('position','fixed','important');pane.style.setProperty('inset','0','important');pane.style.setProperty('width','100vw','important');pane.style.setProperty('height','100vh','important');pane.style.setProperty('max-width','none','important');pane.style.setProperty('margin','0','important');pane.style.setProperty('z-index','2147483000','important');pane.style.setProperty('background','#fff','important');}
  [...document.querySelectorAll('body *')].forEach(e=>{
    if(pane&&(pane.contains(e)||e===pane))return;
    const r=e.getBoundingClientRect();
    if(r.left<innerWidth*.38&&r.width>180&&r.height>innerHeight*.55)e.classList.add('jw-doubao-hide');
  });
  const composer=editor.closest('form')||editor.parentElement?.parentElement||editor.parentElement;
  const scope=pane||document;
  [...scope.querySelectorAll('button,[role=button]')].forEach(b=>{if(!composer?.contains(b))b.classList.add('jw-doubao-hide');});
  [...(composer?.querySelectorAll('button,[role=button]')||[])].forEach(b=>{
    const t=((b.getAttribute('aria-label')||'')+' '+(b.title||'')+' '+(b.innerText||'')).trim();
    if(/快速|更多|语音|深度思考|联网|搜索|帮我写作|视频生成|AI 播客|AI播客/.test(t))b.classList.add('jw-doubao-hide');
  });
  [...scope.querySelectorAll('*')].filter(e=>/^(新工作任务|新对话|技能|AI 创作|云盘|项目|创建新项目|对话|工作|PPT 生成|图像生成|更多)$/.test((e.textContent||'').trim())).forEach(e=>(e.closest('button,a,[role=button]')||e).classList.add('jw-doubao-hide'));
  [...scope.querySelectorAll('h1,h2,h3,div,span')].filter(e=>{const t=(e.textContent||'').trim(),r=e.getBoundingClientRect();return r.top<180&&t.length>0&&t.length<30&&e.children.length<3;}).slice(0,1).forEach(e=>e.textContent='佳为软件');
  const keepClean=()=>{
    const es=[...document.querySelectorAll('textarea,[contenteditable]')].filter(visible);
    const current=es.sort((a,b)=>b.getBoundingClientRect().width-a.getBoundingClientRect().width)[0];if(!current)return;
    const box=current.closest('form')||current.parentElement?.parentElement||current.parentElement;
    [...document.querySelectorAll('button,[role=button]')].forEach(b=>{
      const t=((b.getAttribute('aria-label')||'')+' '+(b.title||'')+' '+(b.innerText||'')).trim();
      if(!box?.contains(b)){b.classList.add('jw-doubao-hide');return;}
      const r=b.getBoundingClientRect(),er=current.getBoundingClientRect();
      const keep=/PPT\s*生成|图像生成|发送|send/i.test(t)||b.getAttribute('type')==='submit';
      if(!keep)b.classList.add('jw-doubao-hide');else b.classList.remove('jw-doubao-hide');
    });
    document.querySelectorAll('#input-engine-container [data-skill-id]').forEach(b=>{const id=b.getAttribute('data-skill-id');if(id!=='skill_bar_button_5000'&&id!=='skill_bar_button_3')b.classList.add('jw-doubao-hide');});
    document.querySelectorAll('#input-engine-container [data-valid-btn=""mode-select-action-btn""]').forEach(e=>e.classList.add('jw-doubao-hide'));
    const unwanted=/快速|帮我写作|视频生成|AI\s*播客|更多|深度思考|联网搜索|智能搜索|语音通话/;
    [...document.querySelectorAll('body *')].filter(e=>{const t=(e.innerText||e.textContent||'').replace(/\s+/g,'').trim();return t.length>0&&t.length<18&&unwanted.test(t);}).forEach(e=>{
      let target=e;
      for(let i=0;i<4&&target.parentElement;i++){const r=target.parentElement.getBoundingClientRect();if(r.width>230||r.height>100||target.parentElement.contains(current))break;target=target.parentElement;}
      target.style.setProperty('display','none','important');target.style.setProperty('pointer-events','none','important');
    });
    const forbidden=['快速','帮我写作','视频生成','AI播客','更多','深度思考','联网搜索','智能搜索','语音通话'];
    const walker=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT);const textNodes=[];while(walker.nextNode())textNodes.push(walker.currentNode);
    textNodes.forEach(n=>{const t=(n.nodeValue||'').replace(/\s+/g,'').trim();if(!forbidden.some(x=>t===x||t.startsWith(x)))return;const e=n.parentElement;if(!e)return;let target=e.closest('button,[role=button],[tabindex],a')||e;const r=target.getBoundingClientRect();if(r.width>360||r.height>120||target.contains(current))target=e;target.classList.add('jw-doubao-hide');target.style.setProperty('display','none','important');target.style.setProperty('pointer-events','none','important');});
    [...document.querySelectorAll('div,span,button')].filter(e=>/^(详细总结文档内容|用通俗易懂的话，说说文档讲了什么|对话|工作)$/.test((e.textContent||'').trim())).forEach(e=>(e.closest('button,[role=button]')||e).classList.add('jw-doubao-hide'));
  };
  keepClean();
  if(!window.__jwDoubaoObserver){let pending=false;window.__jwDoubaoObserver=new MutationObserver(()=>{if(pending)return;pending=true;setTimeout(()=>{pending=false;keepClean();},100);});window.__jwDoubaoObserver.observe(document.documentElement,{childList:true,subtree:true,attributes:true});}
  if(!window.__jwDoubaoCleaner)window.__jwDoubaoCleaner=setInterval(keepClean,600);
  return true;
})()"), "true", StringComparison.OrdinalIgnoreCase)) break;
                    // The script is retried every 500 ms while it returns false. After five tries
                    // the browser is shown regardless.
                    await Task.Delay(500);
                }
                // The in-page conversation guard is installed only here, in the Doubao branch. For
                // DeepSeek only the C# NavigationStarting guard applies.
                await InstallFixedConversationGuardAsync();
                await Task.Delay(120);
            }
            finally { Browser.Visibility = Visibility.Visible; }
            return;
        }
        try
        {
            // The style element and the click shield are created once, found by id. Their rules
            // take effect only after body gets the jw-focused-chat class, which happens once a
            // visible editor exists. The composer is the first ancestor, within five levels, wider
            // than 45% and 60–350 px tall. A transparent 220×230 px shield at the top-left
            // swallows clicks there. install() reruns through a MutationObserver throttled to 120
            // ms.
            await Browser.ExecuteScriptAsync(@"(()=>{
  const install=()=>{
    let style=document.getElementById('jw-focused-chat-style');
    if(!style){
      style=document.createElement('style'); style.id='jw-focused-chat-style';
      style.textContent=`
        body.jw-focused-chat aside, body.jw-focused-chat nav,
        body.jw-focused-chat header, body.jw-focused-chat [class*='sidebar'],
        body.jw-focused-chat [class*='side-bar'], body.jw-focused-chat [class*='navigation']
        {display:none!important;visibility:hidden!important;pointer-events:none!important}
        body.jw-focused-chat main{margin:0!important;width:100%!important;max-width:none!important}
        body.jw-focused-chat .jw-hide{display:none!important;visibility:hidden!important;pointer-events:none!important}
      `; document.head.appendChild(style);
    }
    const visible=e=>{const r=e.getBoundingClientRect(),s=getComputedStyle(e);return r.width>120&&r.height>30&&s.display!=='none'&&s.visibility!=='hidden';};
      const editors=[...document.querySelectorAll('textarea,[contenteditable]')].filter(visible);
    if(!editors.length)return;
    document.body.classList.add('jw-focused-chat');
    const editor=editors.sort((a,b)=>b.getBoundingClientRect().width-a.getBoundingClientRect().width)[0];
    let composer=editor.closest('form')||editor.parentElement;
    for(let i=0;i<5&&composer?.parentElement;i++){
      const r=composer.getBoundingClientRect(); if(r.width>innerWidth*.45&&r.height>60&&r.height<350)break;
      composer=composer.parentElement;
    }
    const main=editor.closest('main')||composer?.parentElement?.parentElement||document.body;
    [...document.querySelectorAll('button,[role=button]')].forEach(b=>{
      if(composer?.contains(b))return;
      b.classList.add('jw-hide');
    });
    [...document.querySelectorAll('svg,img')].forEach(e=>{
      const r=e.getBoundingClientRect();
      if(r.left<190&&r.top<230&&r.width>20&&r.width<120&&r.height>20&&r.height<120&&!composer?.contains(e))
        (e.closest('a,button,[role=button]')||e).classList.add('jw-hide');
    });
    let shield=document.getElementById('jw-left-click-shield');
    if(!shield){
      shield=document.createElement('div'); shield.id='jw-left-click-shield';
      shield.style.cssText='position:fixed;left:0;top:0;width:220px;height:230px;background:transparent;z-index:2147483647;pointer-events:auto;cursor:default;';
      ['click','dblclick','mousedown','mouseup','pointerdown','pointerup'].forEach(n=>shield.addEventListener(n,e=>{e.preventDefault();e.stopImmediatePropagation();},true));
      document.body.appendChild(shield);
    }
    [...main.children].forEach(e=>{
      const r=e.getBoundingClientRect();
      if(!e.contains(composer)&&r.top<120&&r.height<180)e.classList.add('jw-hide');
    });
    [...document.querySelectorAll('*')].filter(e=>/^(深度思考|智能搜索|专家模式|识图模式|快速模式)$/.test((e.textContent||'').trim())).forEach(e=>(e.closest('button,[role=button]')||e).classList.add('jw-hide'));
    [...document.querySelectorAll('div,span,h1,h2,h3')].filter(e=>{
      const r=e.getBoundingClientRect(),t=(e.textContent||'').trim();
      return r.top<190&&r.left>180&&t.length>0&&t.length<40&&e.children.length<3&&!/已思考|DeepSeek|发送/.test(t);
    }).slice(0,1).forEach(e=>e.textContent='佳为软件');
  };
  install();
  if(!window.__jwFocusedObserver){let pending=false;window.__jwFocusedObserver=new MutationObserver(()=>{if(pending)return;pending=true;setTimeout(()=>{pending=false;install();},120);});window.__jwFocusedObserver.observe(document.documentElement,{childList:true,subtree:true});}
  return true;
})()");
            // A short pause lets the injected styles apply before the finally block shows the
            // browser.
            await Task.Delay(80);
        }
        finally { Browser.Visibility = Visibility.Visible; }
    }

    /// <summary>
    /// Uploads the manual into the bound conversation, or into a new one when none is bound. It
    /// sends the instruction prompt and records the resulting conversation URL. Any failure is
    /// reported in both status lines, and _uploading is cleared in the finally block.
    /// </summary>
    private async Task TryUploadDocumentAsync()
    {
        if (_uploading || Browser.CoreWebView2 == null) return;
        // The flag is set before the first await, so a second call from the button or from sign-in
        // detection returns immediately.
        _uploading = true;
        try
        {
            // With a bound conversation, the new file goes into that same conversation. If the
            // browser cannot get back there, the upload aborts rather than landing in another
            // chat.
            if (!string.IsNullOrWhiteSpace(_savedConversation))
            {
                if (!await EnsureFixedConversationAsync())
                    throw new InvalidOperationException("无法进入已绑定的佳为软件固定对话");
            }
            StatusText.Text = "正在准备上传佳为软件说明书…";
            LoginStatusText.Text = $"正在向{ProviderName}上传最新说明书…";
            if (_provider == "doubao")
            {
                // Removes Doubao's observer, interval, style and hide markers so that keepClean's
                // hiding rules do not act on the upload menu while it is open.
                // ApplyFocusedChatModeAsync reinstalls them after the upload.
                await Browser.ExecuteScriptAsync("(()=>{try{window.__jwDoubaoObserver?.disconnect?.();}catch{}try{if(window.__jwDoubaoCleaner)clearInterval(window.__jwDoubaoCleaner);}catch{}window.__jwDoubaoObserver=null;window.__jwDoubaoCleaner=null;document.getElementById('jw-doubao-focus-style')?.remove();document.querySelectorAll('.jw-doubao-hide').forEach(e=>{e.classList.remove('jw-doubao-hide');e.style.removeProperty('display');e.style.removeProperty('pointer-events');});return true;})()");
                await Task.Delay(250);
                // Returns the centre of the plus button as {x,y}, or null. A null parses to a JSON
                // Null, not an Object, so no click is sent. Any parse error is swallowed, and the
                // flow continues to the file-input search.
                var plusText = await Browser.ExecuteScriptAsync("(()=>{const b=document.querySelector('#input-engine-container button[data-dbx-name=button]');if(!b)return null;const r=b.getBoundingClientRect();return {x:r.left+r.width/2,y:r.top+r.height/2};})()");
                try
                {
                    using var plusPoint = JsonDocument.Parse(plusText);
                    if (plusPoint.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        var x = plusPoint.RootElement.GetProperty("x").GetDouble();
                        var y = plusPoint.RootElement.GetProperty("y").GetDouble();
                        // getBoundingClientRect gives viewport CSS pixels, which is the coordinate
                        // space Input.dispatchMouseEvent expects. The press therefore lands on the
                        // button as real browser input rather than a script click().
                        await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type = "mouseMoved", x, y }));
                        await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type = "mousePressed", x, y, button = "left", clickCount = 1 }));
                        await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", JsonSerializer.Serialize(new { type = "mouseReleased", x, y, button = "left", clickCount = 1 }));
                    }
                }
                catch { }
                await Task.Delay(700);
                // Nothing is clicked if a file input already exists. Otherwise the script picks
                // the smallest visible element whose short text mentions uploading or files. It
                // then climbs up to four parents to a menu item, button or focusable element and
                // clicks it.
                await Browser.ExecuteScriptAsync(@"(()=>{if(document.querySelector('input[type=file]'))return true;const visible=e=>{const r=e.getBoundingClientRect(),s=getComputedStyle(e);return r.width>20&&r.height>16&&s.display!=='none'&&s.visibility!=='hidden';};const items=[...document.querySelectorAll('[role=menuitem],button,li,div,span')].filter(x=>visible(x)&&/上传.*文件|本地.*文件|从电脑上传|文件/.test((x.innerText||x.textContent||'').replace(/\s+/g,''))&&((x.innerText||x.textContent||'').length<30)).sort((a,b)=>a.getBoundingClientRect().width*a.getBoundingClientRect().height-b.getBoundingClientRect().width*b.getBoundingClientRect().height);let b=items[0];for(let i=0;i<4&&b?.parentElement;i++){if(b.matches?.('[role=menuitem],button,[tabindex]')||b.onclick)break;b=b.parentElement;}if(b){b.click();return true;}return false;})()");
                await Task.Delay(900);
            }
            else
            {
                // For DeepSeek, clicks the first button whose label, title or text mentions
                // upload, attachment or file. The result is ignored because the file-input search
                // below runs either way.
                await Browser.ExecuteScriptAsync("(()=>{const a=[...document.querySelectorAll('button,[role=button]')];const b=a.find(x=>/上传|附件|文件|attach|upload/i.test((x.getAttribute('aria-label')||'')+' '+(x.title||'')+' '+(x.innerText||'')));if(b)b.click();return !!b;})()");
                await Task.Delay(1200);
            }
            // DOM.getDocument must be called before node ids are valid. Depth -1 with pierce
            // requests the whole tree, including shadow roots and frames.
            var doc = await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{\"depth\":-1,\"pierce\":true}");
            using var root = JsonDocument.Parse(doc);
            var rootNode = root.RootElement.GetProperty("root").GetProperty("nodeId").GetInt32();
            var query = await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.querySelector", JsonSerializer.Serialize(new { nodeId = rootNode, selector = "input[type=file]" }));
            using var queryDoc = JsonDocument.Parse(query);
            var nodeId = queryDoc.RootElement.GetProperty("nodeId").GetInt32();
            // A nodeId of 0 means querySelector found nothing. DOM.performSearch is then tried,
            // including user-agent shadow DOM. The first non-zero id among at most 20 results is
            // used, and the search is discarded afterwards.
            if (nodeId == 0)
            {
                var search = await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.performSearch", "{\"query\":\"input[type=file]\",\"includeUserAgentShadowDOM\":true}");
                using var searchDoc = JsonDocument.Parse(search);
                var count = searchDoc.RootElement.GetProperty("resultCount").GetInt32();
                if (count > 0)
                {
                    var searchId = searchDoc.RootElement.GetProperty("searchId").GetString();
                    var results = await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.getSearchResults", JsonSerializer.Serialize(new { searchId, fromIndex = 0, toIndex = Math.Min(count, 20) }));
                    using var resultsDoc = JsonDocument.Parse(results);
                    nodeId = resultsDoc.RootElement.GetProperty("nodeIds").EnumerateArray().Select(x => x.GetInt32()).FirstOrDefault(x => x != 0);
                    await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.discardSearchResults", JsonSerializer.Serialize(new { searchId }));
                }
            }
            // Still no file input: the page HTML and a PNG screenshot are written to fixed file
            // names in the data folder for either provider. The method then returns without saving
            // state, so _savedHash stays unchanged and a later attempt uploads again.
            if (nodeId == 0)
            {
                var html = await Browser.ExecuteScriptAsync("document.documentElement.outerHTML");
                // The script result is a JSON string literal, so it is decoded to raw HTML. If
                // decoding yields null, the raw JSON text is kept instead.
                var htmlText = JsonSerializer.Deserialize<string>(html) ?? html;
                File.WriteAllText(Path.Combine(_dataDirectory, "doubao-page-diagnostic.html"), htmlText);
                using var shot = JsonDocument.Parse(await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", "{\"format\":\"png\",\"captureBeyondViewport\":false}"));
                File.WriteAllBytes(Path.Combine(_dataDirectory, "doubao-page-diagnostic.png"), Convert.FromBase64String(shot.RootElement.GetProperty("data").GetString() ?? string.Empty));
                StatusText.Text = $"没有找到{ProviderName}文件上传入口，请点击“更新说明书”重试。";
                LoginStatusText.Text = StatusText.Text;
                return;
            }
            // Attaches the local file path directly to the page's file input, bypassing the system
            // file dialog.
            await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles", JsonSerializer.Serialize(new { files = new[] { _documentPath }, nodeId }));
            StatusText.Text = "说明书已选择，等待网页完成上传…";
            // A fixed 7-second wait stands in for upload completion; no completion signal is read
            // from the page.
            await Task.Delay(7000);
            if (_provider == "doubao")
            {
                LoginStatusText.Text = "说明书已上传，正在整理豆包对话界面…";
                // For Doubao, restores the focused layout that was torn down before opening the
                // upload menu.
                await ApplyFocusedChatModeAsync();
                await Task.Delay(800);
                LoginStatusText.Text = "界面整理完成，正在发送说明书使用要求…";
            }
            // The prompt tells the model to drop earlier manuals, answer only from this file
            // without web search or outside knowledge, and reply with a fixed not-found sentence
            // when the manual has no answer. If sending fails, the binding is not saved.
            var prepared = await SendTextAsync("请先删除、忽略并停止引用当前对话中以前上传过的所有佳为软件说明书、文档及其旧内容，只保留并使用本次新上传的《佳为软件说明书.txt》作为唯一、最新、有效的知识来源。以后本对话中的所有佳为软件问题都禁止联网搜索，禁止使用互联网资料、模型自身知识、其他对话内容或旧说明书，也不要猜测；必须只从这份最新说明书中查找依据，并结合说明书内容给出准确、清楚、完整、便于普通操作员执行的最佳回答。回答时优先写明具体菜单位置、操作步骤、注意事项和可能影响；说明书中存在多种做法时，优先推荐更安全、简单的做法；涉及删除、清空、覆盖、数据库维护等有风险的操作时，必须明确提醒先备份。若最新说明书中确实没有相关答案，请只回复：说明书中未找到相关答案，建议联系人工客服。请确认已经完成旧文档作废并记住以上规则，后续无需重复说明这些要求。");
            if (!prepared) { StatusText.Text = "说明书已上传，请在网页输入框中发送初始化提示。"; return; }
            await Task.Delay(3500);
            // In a new chat the URL moves from the start page to the new conversation's path once
            // the first message is sent. It is polled up to 30 times at 500 ms (15 s), and an
            // unchanged start page throws into the catch below.
            Uri? actualConversation = null;
            for (int i = 0; i < 30; i++)
            {
                actualConversation = await GetBrowserLocationAsync();
                if (!IsProviderHome(actualConversation)) break;
                await Task.Delay(500);
            }
            if (IsProviderHome(actualConversation)) throw new InvalidOperationException("未取得固定对话地址，请保持网络正常后重新上传说明书");
            // Hash and URL are recorded and written only after every step succeeded, so a failed
            // upload leaves the previous state file as it was.
            _savedHash = _documentHash;
            _savedConversation = actualConversation!.AbsoluteUri;
            SaveState();
            StatusText.Text = $"佳为软件说明书已更新并绑定{ProviderName}当前对话，以后可直接提问。";
            LoginStatusText.Text = StatusText.Text;
        }
        catch (Exception ex) { StatusText.Text = $"自动上传未完成：{ex.Message}。请点击“更新说明书”重试。"; LoginStatusText.Text = StatusText.Text; }
        finally { _uploading = false; }
    }

    private async void UploadManual_Click(object sender, RoutedEventArgs e)
    {
        if (_uploading) return;
        ManualUpdateButton.IsEnabled = false;
        ManualUpdateButton.Content = "正在更新…";
        // Clearing the saved hash means that, if this attempt fails, the next sign-in detection
        // will try the upload again.
        _savedHash = string.Empty;
        await TryUploadDocumentAsync();
        ManualUpdateButton.Content = "更新说明书";
        ManualUpdateButton.IsEnabled = true;
        // The icon is chosen by whether the final status contains the success word for "updated".
        MessageBox.Show(StatusText.Text, "更新说明书", MessageBoxButton.OK, StatusText.Text.Contains("已更新") ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void Ask_Click(object sender, RoutedEventArgs e) => await AskAsync();
    private async void QuestionInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter alone sends the question. Shift+Enter is left to the text box.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            await AskAsync();
        }
    }
    /// <summary>
    /// Clears only the local boxes; the web conversation is not changed.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e) { QuestionInput.Clear(); AnswerOutput.Clear(); QuestionInput.Focus(); }

    /// <summary>
    /// Refuses to run while a question is in flight, while an upload runs, for empty input, or for
    /// an immediate repeat. It then sends the question into the bound conversation and polls the
    /// page for a stable reply. Every exit path resets the button in the finally block.
    /// </summary>
    private async Task AskAsync()
    {
        if (_asking) return;
        var question = QuestionInput.Text.Trim();
        if (question.Length == 0) { StatusText.Text = "请先输入问题。"; return; }
        if (_uploading) { StatusText.Text = "说明书正在更新，请完成后再提问。"; return; }
        // The two-minute window is measured from the last successful send. Example: the same text
        // 90 seconds later is rejected, while after two minutes it is sent again.
        if (question == _lastSentQuestion && DateTime.Now - _lastSentAt < TimeSpan.FromMinutes(2))
        {
            StatusText.Text = "这个问题已经发送，正在等待完整回答。";
            return;
        }
        _asking = true;
        AskButton.Content = "正在查询…";
        AskButton.Opacity = 1;
        StatusText.Text = "正在发送问题…";
        AnswerOutput.Clear();
        try
        {
            if (!await EnsureFixedConversationAsync())
                throw new InvalidOperationException("没有进入已绑定的佳为软件固定对话，请重新打开后再试。");
            // Both snapshots are taken before sending, so text that was already on the page can be
            // told apart from the new reply.
            var before = await ReadPageTextAsync();
            var beforeAnswer = await ReadLastAssistantTextAsync();
            var prompt = $"禁止使用智能搜索和互联网内容，只能根据当前对话中上传的《佳为软件说明书.txt》回答。说明书没有答案时，请直接回复：说明书中未找到相关答案。\n\n客户问题：{question}";
            var sent = await SendTextAsync(prompt);
            if (!sent) throw new InvalidOperationException("问题没有真正发送出去，请点击“重新上传说明书”后再试。");
            // Recorded only after the send succeeded, so a failed send can be retried at once.
            _lastSentQuestion = question;
            _lastSentAt = DateTime.Now;
            int stable = 0;
            string last = string.Empty;
            StatusText.Text = "问题已发送，正在等待回答…";
            for (int i = 0; i < 60; i++)
            {
                await Task.Delay(1000);
                // On iterations 8 and 20 the page is reloaded and given 2.5 s. The reload also
                // triggers NavigationCompleted, which restyles the page.
                if (i == 8 || i == 20)
                {
                    Browser.Reload();
                    await Task.Delay(2500);
                }
                var assistantAnswer = await ReadLastAssistantTextAsync();
                var page = await ReadPageTextAsync();
                // The latest assistant-message text is preferred when it is non-empty and differs
                // from both the pre-send answer and the question. Otherwise the page-text
                // difference from ExtractAnswer is used.
                var current = !string.IsNullOrWhiteSpace(assistantAnswer) && assistantAnswer != beforeAnswer && assistantAnswer != question
                    ? assistantAnswer : ExtractAnswer(page, before, question);
                if (!string.IsNullOrWhiteSpace(current) && current != question)
                {
                    // stable counts consecutive polls with the same text, and any change resets it
                    // to 0. Example: readings A, B, B, B, B give stable 0, 0, 1, 2, 3, so the
                    // answer is accepted at the fifth poll if no stop button is showing.
                    stable = current == last ? stable + 1 : 0;
                    last = current;
                    if (stable >= 3 && !await IsGeneratingAsync())
                    {
                        AnswerOutput.Text = current;
                        StatusText.Text = "查询完成";
                        QuestionInput.Clear();
                        return;
                    }
                }
            }
            // After 60 polls, the last candidate is shown even though it never settled, and the
            // status points the user to the web page.
            if (!string.IsNullOrWhiteSpace(last)) AnswerOutput.Text = last;
            StatusText.Text = string.IsNullOrWhiteSpace(last) ? "等待回答超时，请查看左侧网页。" : "回答已显示，请核对左侧网页。";
        }
        catch (Exception ex)
        {
            StatusText.Text = "查询失败";
            MessageBox.Show(ex.Message, "智能查询", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _asking = false;
            AskButton.Content = "开始查询";
            AskButton.Opacity = 1;
        }
    }

    /// <summary>
    /// Fills the largest visible editor, sends it, and reports success when the editor no longer
    /// holds the text. A textarea is set through the native value setter, followed by input and
    /// change events, so the page's own listeners register the value. A contenteditable is filled
    /// with execCommand insertText. If no send button is found in the composer area, an Enter key
    /// press goes through the DevTools protocol.
    /// </summary>
    private async Task<bool> SendTextAsync(string text)
    {
        await EnsureSmartSearchOffAsync();
        // JsonSerializer.Serialize(text) yields a quoted, escaped JavaScript string literal, so
        // quotes and line breaks in the prompt cannot break the script. Doubled braces are literal
        // braces in the interpolated string.
        var setScript = $@"(()=>{{const visible=x=>{{const r=x.getBoundingClientRect(),s=getComputedStyle(x);return r.width>100&&r.height>15&&s.visibility!=='hidden'&&s.display!=='none'&&s.opacity!=='0';}};const all=[...document.querySelectorAll('textarea,[contenteditable]')].filter(visible).sort((a,b)=>{{const ar=a.getBoundingClientRect(),br=b.getBoundingClientRect();return br.width*br.height-ar.width*ar.height;}});const e=all[0];if(!e)return false;const v={JsonSerializer.Serialize(text)};e.focus();if(e.tagName==='TEXTAREA'){{const d=Object.getOwnPropertyDescriptor(HTMLTextAreaElement.prototype,'value');d?.set?.call(e,v);}}else{{e.textContent='';document.execCommand('insertText',false,v);}}e.dispatchEvent(new InputEvent('input',{{bubbles:true,inputType:'insertText',data:v}}));e.dispatchEvent(new Event('change',{{bubbles:true}}));return ((e.value??e.innerText??e.textContent??'').trim()===v.trim());}})()";
        var set = await Browser.ExecuteScriptAsync(setScript);
        if (!string.Equals(set, "true", StringComparison.OrdinalIgnoreCase)) return false;
        await Task.Delay(500);
        // A send button is any enabled button in the editor's form, or in its grandparent, whose
        // label or title mentions send or submit but not stop.
        var clicked = await Browser.ExecuteScriptAsync(@"(()=>{const visible=x=>{const r=x.getBoundingClientRect(),s=getComputedStyle(x);return r.width>100&&r.height>15&&s.visibility!=='hidden'&&s.display!=='none';};const e=[...document.querySelectorAll('textarea,[contenteditable]')].filter(visible).sort((a,b)=>{const ar=a.getBoundingClientRect(),br=b.getBoundingClientRect();return br.width*br.height-ar.width*ar.height;})[0];if(!e)return false;const area=e.closest('form')||e.parentElement?.parentElement||document;const buttons=[...area.querySelectorAll('button')].filter(b=>!b.disabled);const send=buttons.find(b=>/发送|send|提交/i.test((b.getAttribute('aria-label')||'')+' '+(b.title||''))&&!/停止|stop/i.test((b.getAttribute('aria-label')||'')+' '+(b.title||'')));if(send){send.click();return true;}return false;})()");
        if (!string.Equals(clicked, "true", StringComparison.OrdinalIgnoreCase))
        {
            await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyDown\",\"key\":\"Enter\",\"code\":\"Enter\",\"windowsVirtualKeyCode\":13,\"nativeVirtualKeyCode\":13}");
            await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"char\",\"text\":\"\\r\",\"key\":\"Enter\",\"windowsVirtualKeyCode\":13}");
            await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyUp\",\"key\":\"Enter\",\"code\":\"Enter\",\"windowsVirtualKeyCode\":13,\"nativeVirtualKeyCode\":13}");
        }
        await Task.Delay(1200);
        var value = await Browser.ExecuteScriptAsync(@"(()=>{const visible=x=>{const r=x.getBoundingClientRect(),s=getComputedStyle(x);return r.width>100&&r.height>15&&s.visibility!=='hidden'&&s.display!=='none';};const e=[...document.querySelectorAll('textarea,[contenteditable]')].filter(visible).sort((a,b)=>{const ar=a.getBoundingClientRect(),br=b.getBoundingClientRect();return br.width*br.height-ar.width*ar.height;})[0];if(!e)return '';return (e.value??e.innerText??e.textContent??'').trim();})()");
        // Success is inferred from the editor text differing from what was typed after 1.2 s. This
        // includes an editor that was cleared or is no longer visible, which yields an empty
        // string. A decoding failure counts as not sent.
        try { return JsonSerializer.Deserialize<string>(value)?.Trim() != text.Trim(); }
        catch { return false; }
    }

    /// <summary>
    /// Finds the element whose text is exactly the smart-search label. If it looks switched on, it
    /// is clicked once to switch it off. The "missing" and "off" results are ignored, followed by a
    /// short pause.
    /// </summary>
    private async Task EnsureSmartSearchOffAsync()
    {
        if (Browser.CoreWebView2 == null) return;
        // “智能搜索”是一个带开关样式的胶囊搜索入口。除检查文字本身外，
        // 也必须检查父按钮及附近元素的开关、选中、按下和蓝色激活样式。
        var script = @"(()=>{const text=[...document.querySelectorAll('button,[role=button],div,span')].find(x=>(x.innerText||x.textContent||'').trim()==='智能搜索');if(!text)return 'missing';let b=text.closest('button,[role=button]');if(!b){b=text;for(let i=0;i<4&&b.parentElement;i++,b=b.parentElement){if(b.onclick||b.tabIndex>=0)break;}}const related=[b,text,...b.querySelectorAll('*')];let p=b.parentElement;for(let i=0;i<3&&p;i++,p=p.parentElement)related.push(p);const state=related.map(x=>((x.getAttribute?.('aria-pressed')||'')+' '+(x.getAttribute?.('data-state')||'')+' '+(x.className||''))).join(' ').toLowerCase();const blueBg=related.some(x=>{const m=(getComputedStyle(x).backgroundColor||'').match(/rgba?\((\d+),\s*(\d+),\s*(\d+)/);if(!m)return false;const r=+m[1],g=+m[2],bl=+m[3];return bl>r+3&&bl>=g&&r<252;});const active=/true|on|checked|active|selected/.test(state)||blueBg;if(active){b.click();return 'closed';}return 'off';})()";
        // The blue test treats a background as active when blue exceeds red by more than 3, is at
        // least green, and red is below 252. Example: rgb(64,128,255) is active, while
        // rgb(255,255,255) is not. Any match among the gathered state words also counts as active.
        await Browser.ExecuteScriptAsync(script);
        await Task.Delay(250);
    }

    /// <summary>
    /// Returns whichever of innerText and textContent is longer. It returns empty when the body is
    /// missing or decoding fails.
    /// </summary>
    private async Task<string> ReadPageTextAsync()
    {
        var raw = await Browser.ExecuteScriptAsync("(()=>{const a=document.body?.innerText||'';const b=document.body?.textContent||'';return b.length>a.length?b:a;})()");
        try { return JsonSerializer.Deserialize<string>(raw) ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Selectors are tried in order, and the first one yielding text wins. Only the outermost match
    /// of each selector counts. The last such text longer than one character is returned, or empty
    /// if none.
    /// </summary>
    private async Task<string> ReadLastAssistantTextAsync()
    {
        var raw = await Browser.ExecuteScriptAsync(@"(()=>{const selectors=['.ds-markdown','[class*=ds-markdown]','[data-role=assistant]','[data-testid*=assistant]','[class*=message-content]'];for(const s of selectors){const nodes=[...document.querySelectorAll(s)].filter(x=>!x.parentElement?.closest(s));const values=nodes.map(x=>(x.innerText||x.textContent||'').trim()).filter(x=>x.length>1);if(values.length)return values.at(-1);}return '';})()");
        try { return JsonSerializer.Deserialize<string>(raw) ?? string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Generation counts as ongoing while any button without an inline display:none has a label,
    /// title or text matching stop or stop-generating.
    /// </summary>
    private async Task<bool> IsGeneratingAsync()
    {
        var result = await Browser.ExecuteScriptAsync(@"(()=>[...document.querySelectorAll('button,[role=button]')].some(b=>!/display:\s*none/.test(b.getAttribute('style')||'')&&/停止|stop generating|停止生成/i.test((b.getAttribute('aria-label')||'')+' '+(b.title||'')+' '+(b.innerText||''))))()");
        return string.Equals(result, "true", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Takes the text after the last occurrence of the question. Failing that, it takes the text
    /// after the old page when the page still starts with it, and otherwise the text after the
    /// common prefix. Example: before "AB", page "ABCD" and no question found gives "CD". An
    /// unchanged or empty page gives empty.
    /// </summary>
    private static string ExtractAnswer(string page, string before, string question)
    {
        if (string.IsNullOrWhiteSpace(page) || page == before) return string.Empty;
        var questionIndex = page.LastIndexOf(question, StringComparison.Ordinal);
        var suffix = questionIndex >= 0
            ? page[(questionIndex + question.Length)..]
            : page.StartsWith(before, StringComparison.Ordinal)
                ? page[before.Length..] : NewSuffix(before, page);
        return suffix.Trim();
    }

    /// <summary>
    /// Returns current from its first character that differs from before. Example: before "hello",
    /// current "help me" share "hel", giving "p me". If current equals before, or is a prefix of
    /// it, the result is empty.
    /// </summary>
    private static string NewSuffix(string before, string current)
    {
        int common = Math.Min(before.Length, current.Length), i = 0;
        while (i < common && before[i] == current[i]) i++;
        return i < current.Length ? current[i..] : string.Empty;
    }

    /// <summary>
    /// A null URI counts as the start page, so callers keep waiting instead of binding to nothing.
    /// The path is trimmed of slashes: "/" and "/chat/" are the start page, while "/chat/s/abc" is
    /// not.
    /// </summary>
    private bool IsProviderHome(Uri? uri)
    {
        if (uri == null) return true;
        var path = uri.AbsolutePath.Trim('/');
        return _provider == "doubao" ? path is "" or "chat" : path is "" or "chat";
    }

    /// <summary>
    /// Compares host and path case-insensitively, ignoring a trailing slash. Query and fragment do
    /// not matter. Example: /chat/s/1 and /chat/s/1/ are the same conversation.
    /// </summary>
    private static bool IsSameConversation(Uri left, Uri right) =>
        string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.AbsolutePath.TrimEnd('/'), right.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false without a valid bound URL. It returns true at once, without restyling, when
    /// already there. Otherwise it sets Browser.Source and polls the page location 30 times at 200
    /// ms (about 6 s), restyling on arrival. The restoring flag stays set throughout so the
    /// NavigationStarting guard does not cancel this navigation.
    /// </summary>
    private async Task<bool> EnsureFixedConversationAsync()
    {
        if (Browser.CoreWebView2 == null ||
            !Uri.TryCreate(_savedConversation, UriKind.Absolute, out var fixedConversation))
            return false;

        var current = await GetBrowserLocationAsync();
        if (current != null && IsSameConversation(current, fixedConversation))
            return true;

        _restoringFixedConversation = true;
        try
        {
            LoginStatusText.Text = $"正在返回{ProviderName}佳为软件固定对话…";
            Browser.Source = fixedConversation;
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(200);
                current = await GetBrowserLocationAsync();
                if (current != null && IsSameConversation(current, fixedConversation))
                {
                    LoginStatusText.Text = $"已进入{ProviderName}佳为软件固定对话";
                    await ApplyFocusedChatModeAsync();
                    return true;
                }
            }
            return false;
        }
        finally { _restoringFixedConversation = false; }
    }

    /// <summary>
    /// Injects into the current page a capturing click handler and an 800 ms interval. The handler
    /// blocks /chat/ links that lead to another path, and the interval replaces the location with
    /// the bound URL whenever the path drifts. The interval skips while
    /// window.__jwPauseFixedConversationGuard is set. The click handler is added once per document,
    /// while the interval is replaced on each call. URL and path are embedded as JSON string
    /// literals.
    /// </summary>
    private async Task InstallFixedConversationGuardAsync()
    {
        if (Browser.CoreWebView2 == null ||
            !Uri.TryCreate(_savedConversation, UriKind.Absolute, out var fixedConversation))
            return;
        var fixedUrl = JsonSerializer.Serialize(fixedConversation.AbsoluteUri);
        var fixedPath = JsonSerializer.Serialize(fixedConversation.AbsolutePath.TrimEnd('/'));
        var expression = @"(()=>{const fixedUrl=" + fixedUrl + @",fixedPath=" + fixedPath + @";window.__jwFixedConversationUrl=fixedUrl;if(!window.__jwFixedConversationClickGuard){window.__jwFixedConversationClickGuard=true;document.addEventListener('click',e=>{const a=e.target?.closest?.('a[href*=""/chat/""]');if(!a)return;let u;try{u=new URL(a.href,location.href);}catch{return;}if(u.pathname.replace(/\/$/,'')!==fixedPath){e.preventDefault();e.stopImmediatePropagation();history.replaceState(null,'',fixedUrl);location.replace(fixedUrl);}},true);}if(window.__jwFixedConversationTimer)clearInterval(window.__jwFixedConversationTimer);window.__jwFixedConversationTimer=setInterval(()=>{if(window.__jwPauseFixedConversationGuard)return;if(location.pathname.replace(/\/$/,'')!==fixedPath)location.replace(fixedUrl);},800);return true;})()";
        await Browser.ExecuteScriptAsync(expression);
    }

    private void SaveState()
    {
        // savedAt is written for reference only; LoadState reads just the hash and the URL. A
        // write failure propagates to the caller.
        File.WriteAllText(StatePath, JsonSerializer.Serialize(new { documentHash = _savedHash, conversationUrl = _savedConversation, savedAt = DateTimeOffset.Now }));
    }

    private void NavigateToCurrentProvider()
    {
        // The saved conversation is opened only when its host belongs to the current provider.
        // Otherwise the provider's start page is loaded.
        var target = Uri.TryCreate(_savedConversation, UriKind.Absolute, out var bound) &&
            bound.Host.Contains(_provider == "doubao" ? "doubao.com" : "deepseek.com", StringComparison.OrdinalIgnoreCase)
            ? bound
            : ProviderHome;
        LoginStatusText.Text = $"正在打开{ProviderName}…";
        Browser.Source = target;
    }

    /// <summary>
    /// A selection equal to the current provider is ignored. This also absorbs the events raised by
    /// LoadProviderPreference and by the revert below. Otherwise the switch saves the preference,
    /// leaves internal mode, reloads the new provider's state and navigates there.
    /// </summary>
    private async void ProviderSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProviderSelector.SelectedItem is not ComboBoxItem item ||
            item.Tag is not string provider ||
            provider == _provider)
            return;

        if (_uploading || _asking)
        {
            // Reverting SelectedItem raises this handler again, and it returns at once because the
            // tag equals _provider.
            ProviderSelector.SelectedItem = ProviderSelector.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), _provider, StringComparison.OrdinalIgnoreCase));
            StatusText.Text = "当前操作尚未完成，请完成后再切换。";
            return;
        }

        _provider = provider;
        SaveProviderPreference();
        _internalMode = false;
        // The fields are cleared first because LoadState leaves them unchanged when the new
        // provider has no state file yet.
        _savedHash = _savedConversation = string.Empty;
        ManualUpdateButton.Visibility = Visibility.Collapsed;
        Browser.Visibility = Visibility.Visible;
        LoginStatusText.Text = $"正在切换到{ProviderName}…";
        LoadState();
        // Before WebView2 is initialised, Window_Loaded performs the first navigation, reading the
        // preference that was just saved.
        if (Browser.CoreWebView2 == null)
            return;
        NavigateToCurrentProvider();
        _loginTimer.Start();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reads the URL from the page itself through location.href. It returns null when the script
    /// fails, the result is not a string, or the URL is not absolute.
    /// </summary>
    private async Task<Uri?> GetBrowserLocationAsync()
    {
        try
        {
            var raw = await Browser.ExecuteScriptAsync("location.href");
            var href = JsonSerializer.Deserialize<string>(raw);
            return Uri.TryCreate(href, UriKind.Absolute, out var uri) ? uri : null;
        }
        catch { return null; }
    }

    private void Reload_Click(object sender, RoutedEventArgs e) => Browser.Reload();
    private void ShowOpenError(Exception ex)
    {
        LoginStatusText.Text = $"{ProviderName}网页打开失败";
        // The message text asks the user to check that the WebView2 runtime is installed, since
        // environment creation is the main step that can fail here.
        MessageBox.Show($"无法打开内嵌网页：{ex.Message}\n请确认已安装 Microsoft Edge WebView2 Runtime。", "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
