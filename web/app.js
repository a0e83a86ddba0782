// PDF工具箱页面：合并 / 拆分 / 转图 / 压缩、日常任务、自检与授权面板。宿主桥是 Program.HostBridge（调用都返回 Promise）。
const host = chrome.webview.hostObjects.host;
pdfjsLib.GlobalWorkerOptions.workerSrc = 'pdf.worker.min.js';
const $ = id => document.getElementById(id);
const TOOLS = { merge: '合并', split: '拆分', image: '转图', compress: '压缩' };
let dir = '';

// ------------------- 文件
const join = (d, n) => d + (d.includes('\\') ? '\\' : '/') + n;
const base = p => p.replace(/^.*[\\/]/, '').replace(/\.pdf$/i, '');
const kb = n => (n / 1024).toFixed(1) + ' KB';
const b64 = bytes => { let s = ''; for (let i = 0; i < bytes.length; i += 0x8000) s += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000)); return btoa(s); };
const unb64 = s => Uint8Array.from(atob(s), c => c.charCodeAt(0));
const read = async path => unb64(await host.ReadB64(path));
async function write(d, name, bytes) {
  const p = await host.WriteB64(join(d, 'output'), name, b64(bytes));
  if (!p) throw new Error('写入失败：' + name);
  return p;
}
const listPdf = async d => JSON.parse(await host.ListFiles(d, '.pdf'));

// 逐页渲染成画布：each(画布, 页码, 原尺寸)
async function render(bytes, each) {
  const doc = await pdfjsLib.getDocument({ data: bytes.slice() }).promise;
  for (let i = 1; i <= doc.numPages; i++) {
    const page = await doc.getPage(i), vp = page.getViewport({ scale: 1.5 });
    const c = document.createElement('canvas'); c.width = vp.width; c.height = vp.height;
    await page.render({ canvasContext: c.getContext('2d'), viewport: vp }).promise;
    await each(c, i, page.getViewport({ scale: 1 }));
  }
}
const canvasBytes = (c, type, q) => unb64(c.toDataURL(type, q).split(',')[1]);

// ------------------- 四个工具：在文件夹 d 的 output 下写结果，返回写入的路径
const run = {
  async merge(d, paths) {
    const out = await PDFLib.PDFDocument.create();
    for (const p of paths) {
      const src = await PDFLib.PDFDocument.load(await read(p));
      (await out.copyPages(src, src.getPageIndices())).forEach(pg => out.addPage(pg));
    }
    return [await write(d, '合并.pdf', await out.save())];
  },
  async split(d, paths) {
    const r = [];
    for (const p of paths) {
      const src = await PDFLib.PDFDocument.load(await read(p));
      for (const i of src.getPageIndices()) {
        const one = await PDFLib.PDFDocument.create();
        one.addPage((await one.copyPages(src, [i]))[0]);
        r.push(await write(d, `${base(p)}_第${i + 1}页.pdf`, await one.save()));
      }
    }
    return r;
  },
  async image(d, paths) {
    const r = [];
    for (const p of paths)
      await render(await read(p), async (c, i) => r.push(await write(d, `${base(p)}_第${i}页.png`, canvasBytes(c, 'image/png'))));
    return r;
  },
  async compress(d, paths) {
    const r = [];
    for (const p of paths) {
      const src = await read(p), out = await PDFLib.PDFDocument.create();
      await render(src, async (c, i, vp) => {
        const img = await out.embedJpg(canvasBytes(c, 'image/jpeg', 0.6));
        out.addPage([vp.width, vp.height]).drawImage(img, { x: 0, y: 0, width: vp.width, height: vp.height });
      });
      const bytes = await out.save();
      r.push(`${await write(d, base(p) + '_压缩.pdf', bytes)}（${kb(src.length)} → ${kb(bytes.length)}）`);
    }
    return r;
  }
};

const say = lines => { $('out').textContent = [].concat(lines).join('\n'); };

$('bPick').onclick = async () => {
  const d = await host.PickFolder('选择放 PDF 的文件夹');
  if (!d) return;
  dir = d; $('dir').textContent = d; $('tDir').value = d;
  const box = $('files'); box.textContent = '';
  for (const f of await listPdf(d)) {
    const l = document.createElement('label'), c = document.createElement('input');
    c.type = 'checkbox'; c.checked = true; c.dataset.path = f.path;
    l.append(c, ` ${f.name}（${kb(f.size)}）`); box.append(l);
  }
  if (!box.children.length) box.textContent = '这个文件夹里没有 PDF。';
};

document.querySelectorAll('[data-tool]').forEach(b => b.onclick = async () => {
  const tool = b.dataset.tool, paths = [...document.querySelectorAll('#files input:checked')].map(c => c.dataset.path);
  if (!paths.length) return say('没有选中任何 PDF。');
  say(TOOLS[tool] + '中…');
  try { say([TOOLS[tool] + '完成，写入：', ...await run[tool](dir, paths)]); }
  catch (e) { say(TOOLS[tool] + '失败：' + e.message); host.Log(TOOLS[tool] + '失败：' + e.message); }
});

// ------------------- 日常任务：tasks.json 是平铺对象的数组，宿主按 id / time / enabled / lastDate 触发
const pad = n => String(n).padStart(2, '0');
const today = () => { const d = new Date(); return `${d.getFullYear()}-${pad(d.getMonth() + 1)}-${pad(d.getDate())}`; };
async function tasks() { try { return JSON.parse(await host.Tasks()); } catch (e) { return []; } }
async function saveTasks(list) { await host.SaveTasks(JSON.stringify(list)); showTasks(list); }

function showTasks(list) {
  const body = $('tasks'); body.textContent = '';
  list.forEach(t => {
    const tr = body.insertRow();
    [TOOLS[t.tool], t.dir, t.time].forEach(v => { tr.insertCell().textContent = v; });
    const on = document.createElement('input'); on.type = 'checkbox'; on.checked = t.enabled;
    on.onchange = async () => saveTasks((await tasks()).map(x => x.id === t.id ? Object.assign(x, { enabled: on.checked }) : x));
    tr.insertCell().append(on);
    tr.insertCell().textContent = t.lastDate || '—';
    const del = document.createElement('button'); del.textContent = '删除';
    del.onclick = async () => saveTasks((await tasks()).filter(x => x.id !== t.id));
    tr.insertCell().append(del);
  });
}

$('tAdd').onclick = async () => {
  const d = $('tDir').value.trim(), time = $('tTime').value;
  if (!d || !/^\d\d:\d\d$/.test(time)) return say('日常任务要填文件夹和时间（HH:mm）。');
  const list = await tasks();
  list.push({ id: 't' + Date.now(), tool: $('tTool').value, dir: d, time, enabled: true, lastDate: '' });
  await saveTasks(list);
};

window.__runScheduled = async id => {
  const t = (await tasks()).find(x => x.id === id);
  if (!t) return host.Log('没有这个日常任务：' + id);
  try {
    const paths = (await listPdf(t.dir)).map(f => f.path);
    const r = paths.length ? await run[t.tool](t.dir, paths) : [];
    await saveTasks((await tasks()).map(x => x.id === id ? Object.assign(x, { lastDate: today() }) : x));
    host.Notify('日常任务：' + TOOLS[t.tool], `${t.dir}：写入 ${r.length} 个文件`);
  } catch (e) { host.Log('日常任务 ' + id + ' 失败：' + e.message); }
};

// ------------------- 自检：造两份小 PDF（2 页、3 页），四个工具各跑一遍
window.__selftest = async d => {
  try {
    const paths = [];
    for (const n of [2, 3]) {
      const doc = await PDFLib.PDFDocument.create();
      for (let i = 1; i <= n; i++) doc.addPage([200, 200]).drawText('selftest ' + i, { x: 20, y: 100 });
      paths.push(await host.WriteB64(d, `selftest_${n}.pdf`, b64(await doc.save())));
    }
    let count = 0;
    for (const tool in run) count += (await run[tool](d, paths)).length;
    host.Log(`selftest ok ${count} files`);
  } catch (e) { host.Log('selftest fail ' + e.message); }
};

// ------------------- 授权面板
async function showState() {
  try {
    const s = JSON.parse(await host.ProState());
    $('state').textContent = s.pro ? '已开通' : '免费版';
    $('info').textContent = `账号：${s.account || '未登录'}${s.status ? '（' + s.status + '）' : ''}　本机注册码：${s.device}`
      + (s.expire ? `　到期：${s.expire}` : '');
    $('auto').checked = await host.AutoStartState() === '1';
  } catch (e) { $('state').textContent = '取不到授权状态：' + e.message; }
}
const answer = r => {
  const [k, ...why] = String(r).split('|');
  $('licMsg').textContent = ({ OK: '激活成功，到期：', FAIL: '激活失败：', WAIT: '还不能激活：', ERR: '出错：' }[k] || '') + why.join('|');
  showState();
};
$('bAcc').onclick = () => host.OpenAccount();
$('bCode').onclick = async () => answer(await host.ActivateCode($('code').value));
$('bAuto').onclick = async () => answer(await host.AutoActivate());
$('auto').onchange = async () => { await host.SetAutoStart($('auto').checked); showState(); };
window.addEventListener('focus', showState);

showState();
tasks().then(showTasks);
