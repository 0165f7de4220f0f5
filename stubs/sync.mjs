// Stand-in for the OneStop sync worker: SyncWindow.StartWorker runs it beside the exe and writes
// the connection line {origin, root, token, state, selections} to its stdin. Every few seconds it
// syncs the root with the server following the selection rules, drives the placeholder helper
// (CloudFiles.exe beside it) and prints the lines the window reads.
import { spawn } from 'node:child_process';
import { createHash } from 'node:crypto';
import { once } from 'node:events';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { createInterface } from 'node:readline';

const here = path.dirname(new URL(import.meta.url).pathname);
const [line] = await once(createInterface({ input: process.stdin }), 'line');
const { origin, root, token, state: stateFile, selections } = JSON.parse(line);
const headers = { authorization: `Bearer ${token}` };
let state = { files: {} };
try { state = JSON.parse(fs.readFileSync(stateFile, 'utf8')); } catch {}

const exe = path.join(here, 'CloudFiles.exe');
const helper = process.platform === 'win32' ? spawn(exe) : spawn('mono', [exe]);
const replies = new Map();
let next = 0;
createInterface({ input: helper.stdout }).on('line', async text => {
  const message = JSON.parse(text);
  if (message.fetch) {
    const file = Object.keys(state.files).find(name => state.files[name].identity === message.identity);
    const temp = path.join(os.tmpdir(), `onestop-${message.fetch}`);
    try { fs.writeFileSync(temp, await download(file)); } catch {}
    helper.stdin.write(JSON.stringify({ id: message.fetch, op: 'supply', file: temp }) + '\n');
  } else if (message.done) fs.rm(path.join(os.tmpdir(), `onestop-${message.done}`), { force: true }, () => {});
  else replies.get(message.id)?.(message);
});
function ask(request) {
  const id = String(++next);
  helper.stdin.write(JSON.stringify({ id, ...request }) + '\n');
  return new Promise((resolve, reject) => replies.set(id, reply => {
    replies.delete(id);
    reply.error ? reject(new Error(reply.error)) : resolve(reply);
  }));
}

async function call(url, options) {
  const response = await fetch(origin + url, { ...options, headers });
  if (!response.ok) throw new Error(`Server answered ${response.status}.`);
  return response;
}
const download = async name => Buffer.from(await (await call(`/api/files/${encodeURIComponent(name)}`)).arrayBuffer());
const sha256 = data => createHash('sha256').update(data).digest('hex');

// The longest matching rule path wins, on whole path segments, as TransferSelection shows it.
function mode(name) {
  let best = { path: '', mode: 'off' }, length = -1;
  for (const rule of selections)
    if ((rule.path === '' || name === rule.path || name.startsWith(rule.path + '/')) && rule.path.length >= length) { best = rule; length = rule.path.length; }
  return best.mode;
}

function local(folder = '') {
  const names = [];
  for (const entry of fs.readdirSync(path.join(root, folder), { withFileTypes: true })) {
    if (entry.name.startsWith('.onestop-') || entry.name.toLowerCase() === 'desktop.ini') continue;
    const name = folder ? `${folder}/${entry.name}` : entry.name;
    if (entry.isDirectory()) names.push(...local(name)); else if (entry.isFile()) names.push(name);
  }
  return names;
}

function save() {
  fs.writeFileSync(stateFile + '.tmp', JSON.stringify(state));
  fs.renameSync(stateFile + '.tmp', stateFile);
}

const report = (name, status) => console.log('@transfer ' + JSON.stringify({ path: name, state: status }));

async function pass() {
  const remote = new Map((await (await call('/api/files')).json()).map(file => [file.path, file]));
  let failed = 0;
  for (const name of local()) {
    const rule = mode(name), known = state.files[name];
    if (rule === 'off' || (known?.placeholder && (await ask({ op: 'attributes', path: name })).identity === known.identity)) continue;
    const data = fs.readFileSync(path.join(root, name)), hash = sha256(data);
    if (rule === 'two-way' && remote.get(name)?.hash === hash) continue;
    try {
      report(name, 'uploading');
      const receipt = await (await call(`/api/files/${encodeURIComponent(name)}`, { method: 'PUT', body: data })).json();
      if (receipt.hash !== hash) throw new Error('Upload checksum mismatch.');
      state.files[name] = { identity: receipt.identity, hash };
      if (rule === 'move') {
        await ask({ op: 'convert', path: name, identity: receipt.identity, hash });
        state.files[name].placeholder = true;
      }
      save();
      report(name, 'complete');
    } catch { failed++; report(name, 'error'); }
  }
  for (const [name, file] of remote) {
    if (mode(name) !== 'two-way' || fs.existsSync(path.join(root, name))) continue;
    try {
      report(name, 'downloading');
      const target = path.join(root, name);
      fs.mkdirSync(path.dirname(target), { recursive: true });
      fs.writeFileSync(target, await download(name));
      state.files[name] = { identity: file.identity, hash: file.hash };
      save();
      report(name, 'complete');
    } catch { failed++; report(name, 'error'); }
  }
  console.log(failed ? `Needs attention · ${failed} item(s) failed` : `Up to date · ${new Date().toLocaleTimeString()}`);
}

await ask({ op: 'connect', root, identity: origin });
for (;;) {
  try { await pass(); } catch (error) { console.log(`Cannot reach the server: ${error.cause?.message || error.message}`); }
  await new Promise(resolve => setTimeout(resolve, 3000));
}
