// Each test starts the built KantanListSortApp.exe under Mono from a fresh folder (so a fresh data
// folder beside it), with the WebView2 stand-in opening no browser, and drives its page in headless
// Chromium. Run under Xvfb: see the README's test command.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { spawn, execFileSync } = require('node:child_process');
const { chromium } = require('playwright-core');

const root = path.join(__dirname, '..');
const buildDir = path.join(root, 'src', 'bin', 'Release', 'net48');
let browser;

before(async () => {
  browser = await chromium.launch({
    executablePath: '/usr/bin/chromium',
    args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking',
      '--disable-component-update', '--disable-sync'],
  });
});
after(() => browser.close());

async function start(t, { files = {}, env = {} } = {}) {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'kantan-'));
  const data = path.join(dir, 'data');
  fs.copyFileSync(path.join(buildDir, 'KantanListSortApp.exe'), path.join(dir, 'KantanListSortApp.exe'));
  fs.mkdirSync(data);
  for (const [name, text] of Object.entries(files)) fs.writeFileSync(path.join(data, name), text);
  const proc = spawn('mono', [path.join(dir, 'KantanListSortApp.exe')], {
    env: { ...process.env, PATH: path.join(root, 'stubs') + ':' + process.env.PATH, XDG_DATA_HOME: path.join(dir, 'local'),
      WEBVIEW2_BROWSER: 'none', ...env },
  });
  let output = '';
  proc.stdout.on('data', (d) => { output += d; });
  t.after(() => { proc.kill(); fs.rmSync(dir, { recursive: true, force: true }); });
  const app = { dir, data, output: () => output };
  const deadline = Date.now() + 30000;
  while (!/http:\S+/.test(output)) {
    if (Date.now() > deadline) throw new Error('no page URL printed: ' + output);
    await new Promise((r) => setTimeout(r, 100));
  }
  app.url = output.match(/http:\S+/)[0];
  return app;
}

async function open(t, app) {
  const page = await browser.newPage();
  t.after(() => page.close());
  await page.goto(app.url);
  await page.waitForFunction(() => document.getElementById('dataDir').textContent);
  return page;
}

const grid = (page) => page.$$eval('#grid tr', (trs) => trs.map((tr) => [...tr.querySelectorAll('input')].map((i) => i.value)));
const titles = (page) => page.$$eval('#fileList .open', (bs) => bs.map((b) => b.textContent));
const call = (page, method, args) => page.evaluate(([m, a]) => call(m, a).catch((e) => 'error: ' + e.message), [method, args]);

async function windows(title) {
  const deadline = Date.now() + 15000;
  while (Date.now() < deadline) {
    if (execFileSync('xwininfo', ['-root', '-tree']).toString().includes('"' + title + '"')) return true;
    await new Promise((r) => setTimeout(r, 200));
  }
  return false;
}

test('start: the window opens, data beside the exe, WebView2 served from resources, the page shows', async (t) => {
  const app = await start(t);
  assert.ok(await windows('かんたん！リスト表並べ替えアプリ'));
  assert.ok(fs.existsSync(app.data));
  assert.ok(fs.existsSync(path.join(app.dir, 'local', 'KantanListSortApp', 'runtime', 'index.html')));
  assert.deepStrictEqual(fs.readdirSync(buildDir).filter((f) => f.startsWith('Microsoft.Web.WebView2')), []);
  const page = await open(t, app);
  assert.strictEqual(await page.textContent('h1'), 'かんたん！リスト表並べ替えアプリ');
});

test('start: a browser that cannot be started shows the error box', async (t) => {
  await start(t, { env: { WEBVIEW2_BROWSER: path.join(os.tmpdir(), 'no-such-browser') } });
  assert.ok(await windows('起動エラー'));
});

test('getInfo: the page shows the data folder', async (t) => {
  const app = await start(t);
  const page = await open(t, app);
  assert.strictEqual(await page.textContent('#dataDir'), app.data);
});

test('listJsonFiles: tables only, newest first, file name standing in for a missing id or title', async (t) => {
  const app = await start(t, {
    files: {
      'app_config.json': '{"title":"config"}',
      'notes.json': '{"other":1}',
      'broken.json': '{',
      'old.json': '{"id":"old","title":"古い表","updatedAt":"2020-01-01T00:00:00.000Z","rows":[["a"]]}',
      't1.json': '{"rows":[["a"]]}',
    },
  });
  const page = await open(t, app);
  await page.waitForSelector('#fileList li');
  assert.deepStrictEqual(await titles(page), ['t1', '古い表']);
  const items = await call(page, 'listJsonFiles');
  assert.strictEqual(items.find((i) => i.fileName === 't1.json').id, 't1');
});

test('create and edit: title, cells, rows and columns', async (t) => {
  const page = await open(t, await start(t));
  await page.click('#newTable');
  await page.fill('#title', '買い物');
  await page.fill('#grid tr:nth-child(2) td:nth-child(1) input', 'りんご');
  await page.click('#addRow');
  await page.click('#addCol');
  assert.deepStrictEqual(await grid(page), [['列1', '列2', '列3'], ['りんご', '', ''], ['', '', '']]);
  await page.click('#grid tr:nth-child(3) .delRow');
  await page.click('#grid th:nth-child(2) .delCol');
  assert.deepStrictEqual(await grid(page), [['列1', '列3'], ['りんご', '']]);
});

test('sort: a header click sorts ascending, then descending, numbers as numbers', async (t) => {
  const page = await open(t, await start(t));
  await page.click('#newTable');
  for (let i = 0; i < 2; i++) await page.click('#addRow');
  const values = [['10', 'b'], ['9', 'c'], ['100', 'a']];
  for (let r = 0; r < 3; r++) {
    for (let c = 0; c < 2; c++) await page.fill(`#grid tr:nth-child(${r + 2}) td:nth-child(${c + 1}) input`, values[r][c]);
  }
  await page.click('#grid th:nth-child(1) .sort');
  assert.deepStrictEqual((await grid(page)).slice(1), [['9', 'c'], ['10', 'b'], ['100', 'a']]);
  await page.click('#grid th:nth-child(1) .sort');
  assert.deepStrictEqual((await grid(page)).slice(1), [['100', 'a'], ['10', 'b'], ['9', 'c']]);
  await page.click('#grid th:nth-child(2) .sort');
  assert.deepStrictEqual((await grid(page)).slice(1), [['100', 'a'], ['10', 'b'], ['9', 'c']]);
});

test('writeJson: a saved table lands in data as UTF-8 without BOM and in the list', async (t) => {
  const app = await start(t);
  const page = await open(t, app);
  await page.click('#newTable');
  await page.fill('#title', '名簿');
  await page.fill('#grid tr:nth-child(2) td:nth-child(1) input', '山田');
  await page.click('#save');
  await page.waitForSelector('#fileList li');
  assert.deepStrictEqual(await titles(page), ['名簿']);
  const [name] = fs.readdirSync(app.data);
  assert.match(name, /^t\d+\.json$/);
  const bytes = fs.readFileSync(path.join(app.data, name));
  assert.notStrictEqual(bytes[0], 0xef);
  const saved = JSON.parse(bytes.toString('utf8'));
  assert.strictEqual(saved.title, '名簿');
  assert.deepStrictEqual(saved.rows, [['列1', '列2'], ['山田', '']]);
});

test('readJson: a saved table opens; a file gone gives null, which the page reports', async (t) => {
  const app = await start(t, { files: { 'a.json': '{"id":"a","title":"表A","rows":[["名前"],["佐藤"]]}' } });
  const page = await open(t, app);
  await page.click('#fileList .open');
  await page.waitForSelector('#editor:not([hidden])');
  assert.deepStrictEqual(await grid(page), [['名前'], ['佐藤']]);
  fs.unlinkSync(path.join(app.data, 'a.json'));
  await page.click('#fileList .open');
  await page.waitForSelector('#status.error');
  assert.match(await page.textContent('#status'), /a\.json/);
});

test('deleteJson: only after confirmation the file leaves data and the list; a missing file still succeeds', async (t) => {
  const app = await start(t, { files: { 'a.json': '{"title":"表A","rows":[["x"]]}' } });
  const page = await open(t, app);
  await page.waitForSelector('#fileList li');
  page.once('dialog', (d) => d.dismiss());
  await page.click('#fileList .delete');
  assert.ok(fs.existsSync(path.join(app.data, 'a.json')));
  page.once('dialog', (d) => d.accept());
  await page.click('#fileList .delete');
  await page.waitForSelector('#fileList li', { state: 'detached' });
  assert.ok(!fs.existsSync(path.join(app.data, 'a.json')));
  assert.strictEqual(await call(page, 'deleteJson', ['a.json']), true);
});

test('openDataFolder: explorer.exe is started on the data folder and the page gets it back', async (t) => {
  const app = await start(t);
  const page = await open(t, app);
  await page.click('#openFolder');
  await page.waitForFunction((dir) => document.getElementById('status').textContent.includes(dir), app.data);
  const deadline = Date.now() + 10000;
  while (!app.output().includes('explorer.exe: ' + app.data) && Date.now() < deadline) await new Promise((r) => setTimeout(r, 100));
  assert.ok(app.output().includes('explorer.exe: ' + app.data));
});

test('errors: an unsafe file name and an unknown method are shown with their error text', async (t) => {
  const page = await open(t, await start(t));
  assert.strictEqual(await call(page, 'writeJson', ['a b.json', {}]), 'error: Unsafe characters in file name: a b.json');
  assert.strictEqual(await page.textContent('#status'), 'エラー: Unsafe characters in file name: a b.json');
  assert.strictEqual(await call(page, 'nope'), 'error: Unknown method: nope');
  assert.strictEqual(await page.textContent('#status'), 'エラー: Unknown method: nope');
});

test('file names: a directory part is dropped; other extensions and non-ASCII names are refused', async (t) => {
  const app = await start(t);
  const page = await open(t, app);
  assert.strictEqual(await call(page, 'writeJson', ['../up.json', { title: 'x' }]), true);
  assert.ok(fs.existsSync(path.join(app.data, 'up.json')));
  assert.ok(!fs.existsSync(path.join(app.dir, 'up.json')));
  assert.strictEqual(await call(page, 'readJson', ['a.txt']), 'error: Invalid JSON file name: a.txt');
  assert.strictEqual(await call(page, 'readJson', ['表.json']), 'error: Unsafe characters in file name: 表.json');
});
