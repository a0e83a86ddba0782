// 页面测试：无头 Chromium 打开打进 app.zip 的页面，https://app.local/ 指向解出的文件，
// 宿主桥换成测试自己的对象（文件放在内存里）。用法：node tests/page.test.js <app.zip>
const assert = require('assert'), fs = require('fs'), os = require('os'), path = require('path');
const { execFileSync } = require('child_process');
const { chromium } = require('playwright-core');
const { PDFDocument } = require('pdf-lib');

async function pdf(pages) {
  const doc = await PDFDocument.create();
  for (let i = 0; i < pages; i++) doc.addPage([300, 400]).drawText('page ' + (i + 1), { x: 30, y: 200 });
  return Buffer.from(await doc.save()).toString('base64');
}
const pageCount = async b64 => (await PDFDocument.load(Buffer.from(b64, 'base64'))).getPageCount();

// 测试用宿主桥：和 Program.HostBridge 同名的方法，返回 Promise
function fakeHost(files) {
  window.__files = files; window.__log = []; let tasks = '[]';
  const inDir = (d, p) => p.startsWith(d + '/') && !p.slice(d.length + 1).includes('/');
  const host = {
    PickFolder: async () => '/in',
    ListFiles: async (d, ext) => JSON.stringify(Object.keys(files).filter(p => inDir(d, p) && p.endsWith(ext))
      .map(p => ({ name: p.slice(d.length + 1), size: files[p].length, path: p }))),
    ReadB64: async p => files[p] || '',
    WriteB64: async (d, n, b) => { files[d + '/' + n] = b; return d + '/' + n; },
    Tasks: async () => tasks,
    SaveTasks: async j => { tasks = j; },
    Log: async s => { window.__log.push(s); },
    Notify: async (t, m) => { window.__log.push(t + ' ' + m); },
    ProState: async () => '{"pro":false,"account":"","status":"","device":"AAAA-BBBB-CCCC","sku":"","expire":"","license":""}',
    AutoStartState: async () => '0'
  };
  window.chrome = { webview: { hostObjects: { host } } };
}

(async () => {
  const root = fs.mkdtempSync(path.join(os.tmpdir(), 'page-'));
  execFileSync('unzip', ['-q', process.argv[2], '-d', root]);
  const browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--no-sandbox', '--disable-gpu',
    '--disable-background-networking', '--disable-component-update', '--disable-sync', '--no-first-run'] });
  try {
    const ctx = await browser.newContext();
    await ctx.route('https://app.local/**', r => r.fulfill({ path: path.join(root, new URL(r.request().url()).pathname) }));
    const page = await ctx.newPage();
    page.on('pageerror', e => console.error('page error:', e.message));
    await page.addInitScript(fakeHost, { '/in/a.pdf': await pdf(2), '/in/b.pdf': await pdf(3), '/job/c.pdf': await pdf(2) });
    await page.goto('https://app.local/index.html');
    const files = () => page.evaluate(() => window.__files);
    const outputs = async re => Object.entries(await files()).filter(([p]) => p.startsWith('/in/output/') && re.test(p));
    const tool = async name => {
      await page.evaluate(() => { document.getElementById('out').textContent = ''; });
      await page.click(`text=${name}`);
      await page.waitForFunction(() => /完成|失败|没有/.test(document.getElementById('out').textContent), null, { timeout: 60000 });
      return page.textContent('#out');
    };

    await page.click('text=选择文件夹');
    await page.waitForSelector('#files input');
    assert.match(await tool('合并'), /合并完成/);
    const merged = await outputs(/合并\.pdf$/);
    assert.strictEqual(merged.length, 1);
    assert.strictEqual(await pageCount(merged[0][1]), 5);

    assert.match(await tool('拆分'), /拆分完成/);
    const parts = await outputs(/_第\d页\.pdf$/);
    assert.strictEqual(parts.length, 5);
    for (const [, b] of parts) assert.strictEqual(await pageCount(b), 1);

    assert.match(await tool('转图'), /转图完成/);
    const pngs = await outputs(/\.png$/);
    assert.strictEqual(pngs.length, 5);
    for (const [, b] of pngs) assert.strictEqual(Buffer.from(b, 'base64').subarray(1, 4).toString(), 'PNG');

    assert.match(await tool('压缩'), /压缩完成.*KB → /s);
    assert.strictEqual(await pageCount((await outputs(/a_压缩\.pdf$/))[0][1]), 2);
    assert.strictEqual(await pageCount((await outputs(/b_压缩\.pdf$/))[0][1]), 3);

    // 什么都没勾选：不写任何文件
    const before = Object.keys(await files()).length;
    await page.$$eval('#files input', cs => cs.forEach(c => { c.checked = false; }));
    assert.match(await tool('合并'), /没有选中/);
    assert.strictEqual(Object.keys(await files()).length, before);

    // 日常任务：宿主调 __runScheduled(id)，写出结果并把 lastDate 记成今天
    const d = new Date(), today = `${d.getFullYear()}-${String(d.getMonth() + 1).padStart(2, '0')}-${String(d.getDate()).padStart(2, '0')}`;
    const saved = await page.evaluate(async () => {
      const host = chrome.webview.hostObjects.host;
      await host.SaveTasks(JSON.stringify([{ id: 't1', tool: 'split', dir: '/job', time: '00:00', enabled: true, lastDate: '' }]));
      await window.__runScheduled('t1');
      return host.Tasks();
    });
    assert.ok(saved.includes('"id":"t1"') && saved.includes('"enabled":true') && saved.includes(`"lastDate":"${today}"`), saved);
    assert.strictEqual(Object.keys(await files()).filter(p => p.startsWith('/job/output/')).length, 2);

    await page.evaluate(() => window.__selftest('/st'));
    const log = await page.evaluate(() => window.__log);
    assert.ok(log.includes('selftest ok 13 files'), log.join('\n'));
    console.log('page test ok');
  } finally { await browser.close(); }
})().catch(e => { console.error(e); process.exit(1); });
