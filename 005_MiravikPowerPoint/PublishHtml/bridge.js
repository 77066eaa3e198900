// 页面与 C# 的消息桥（018 WebViewBridge 的约定）：
//   发：{ action, payload, id }；页面载入后先发 "ready"，C# 才把排队的推送发来。
//   收：回复 { type: action, id, payload | error } 与推送 { type, payload }，全部列在 #out（新的在上）。
// 按钮 <button>动作名</button>（或 data-a="动作"）发送所在 fieldset 及其外层 fieldset 里带 name 的输入：
//   name 写成 a.b 组成嵌套对象；checkbox→布尔，radio→选中值，number 或 class n→数，class j→JSON，
//   class l→逗号分隔的列表，多选→数组；空值不发。data-wrap="k" 把负载包成 { k: 负载 }。
//   data-to="名" 把该请求回复的字符串填进同名输入。
// 带 data-fill="键|键.子键" 的输入取收到消息里第一个同名键（首字母大小写皆可）的值。
(function () {
  var wv = window.chrome && window.chrome.webview, n = 0, to = {};
  function val(el) {
    if (el.type == 'checkbox') return el.checked;
    if (el.type == 'radio') return el.checked ? el.value : undefined;
    if (el.multiple) return [].filter.call(el.options, function (o) { return o.selected; }).map(function (o) { return o.value; });
    var v = el.value, c = el.classList;
    if (v === '') return undefined;
    if (el.type == 'number' || c.contains('n')) return Number(v);
    if (c.contains('j')) return JSON.parse(v);
    if (c.contains('l')) return v.split(',').map(function (s) { return s.trim(); }).filter(Boolean);
    return v;
  }
  function put(o, k, v) {
    var p = k.split('.');
    while (p.length > 1) { var s = p.shift(); o = o[s] = o[s] || {}; }
    o[p[0]] = v;
  }
  function collect(b) {
    var p = {}, fs = [], w;
    for (var f = b.closest('fieldset'); f; f = f.parentElement.closest('fieldset')) fs.unshift(f);
    fs.forEach(function (f) {
      f.querySelectorAll('[name]').forEach(function (el) {
        var v = el.closest('fieldset') == f ? val(el) : undefined;
        if (v !== undefined) put(p, el.name, v);
      });
    });
    if (b.dataset.wrap) { w = {}; w[b.dataset.wrap] = p; p = w; }
    return p;
  }
  function pick(o, k) {
    if (o == null || typeof o != 'object') return undefined;
    return k in o ? o[k] : o[k.charAt(0).toUpperCase() + k.slice(1)];
  }
  function find(o, k, d) {
    if (!o || typeof o != 'object' || d > 6) return undefined;
    var v = pick(o, k);
    if (v !== undefined) return v;
    for (var x in o) { v = find(o[x], k, d + 1); if (v !== undefined) return v; }
  }
  function set(el, v) {
    if (el.type == 'checkbox') el.checked = !!v;
    else el.value = typeof v == 'object' ? JSON.stringify(v) : v;
  }
  function fill(m) {
    document.querySelectorAll('[data-fill]').forEach(function (el) {
      el.dataset.fill.split('|').some(function (path) {
        var ks = path.split('.'), v = find(m.payload, ks.shift(), 0);
        ks.forEach(function (k) { v = pick(v, k); });
        if (v == null) return false;
        set(el, v);
        return true;
      });
    });
    var t = m.id && to[m.id], el = t && document.getElementsByName(t)[0];
    if (el && typeof m.payload == 'string') set(el, m.payload);
  }
  function show(m) {
    var o = document.getElementById('out');
    o.textContent = JSON.stringify(m) + '\n' + o.textContent;
    if (m && typeof m == 'object') fill(m);
  }
  function post(action, payload) {
    var id = 'r' + (++n);
    if (wv) wv.postMessage({ action: action, payload: payload || {}, id: id });
    else show({ error: '没有 window.chrome.webview', action: action, payload: payload });
    return id;
  }
  window.post = post;
  window.show = show;
  document.addEventListener('click', function (e) {
    var b = e.target.closest('button');
    if (!b || b.onclick) return;
    try {
      var id = post(b.dataset.a || b.textContent.trim(), collect(b));
      if (b.dataset.to) to[id] = b.dataset.to;
    } catch (x) { show({ error: String(x) }); }
  });
  if (wv) wv.addEventListener('message', function (e) { show(e.data); });
  window.addEventListener('webErrorReceived', function (e) { show({ type: 'webErrorReceived', payload: e.detail }); });
  window.addEventListener('load', function () { post('ready'); });
})();
