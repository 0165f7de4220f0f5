// Stand-in for the OneStop server, for trying and testing the desktop client on one machine.
// Usage: node server.mjs <port> <sync pairing code> [pairing code of another scope]
// It listens on 127.0.0.1 and keeps the paired device's files in memory.
import { createServer } from 'node:http';
import { createHash, randomUUID } from 'node:crypto';

const [port, syncCode, otherCode] = process.argv.slice(2);
const tokens = new Set();
const files = new Map();

function send(response, status, body) {
  response.writeHead(status, { 'content-type': 'application/json' });
  response.end(JSON.stringify(body));
}

createServer(async (request, response) => {
  const chunks = [];
  for await (const chunk of request) chunks.push(chunk);
  const body = Buffer.concat(chunks);
  const url = new URL(request.url, 'http://127.0.0.1');
  if (request.method === 'POST' && url.pathname === '/api/native/pair') {
    let code;
    try { code = JSON.parse(body).code; } catch { return send(response, 400, { error: 'Invalid pairing request.' }); }
    if (code !== syncCode && code !== otherCode) return send(response, 403, { error: 'Unknown or expired pairing code.' });
    const token = randomUUID();
    if (code === syncCode) tokens.add(token);
    return send(response, 200, { token, scope: code === syncCode ? 'sync' : 'share' });
  }
  if (!tokens.has((request.headers.authorization || '').replace(/^Bearer /, ''))) return send(response, 401, { error: 'Not paired.' });
  if (request.method === 'GET' && url.pathname === '/api/files')
    return send(response, 200, [...files].map(([path, file]) => ({ path, hash: file.hash, identity: file.identity })));
  const path = decodeURIComponent(url.pathname.replace(/^\/api\/files\//, ''));
  if (!url.pathname.startsWith('/api/files/') || !path) return send(response, 404, { error: 'Not found.' });
  if (request.method === 'PUT') {
    const file = { data: body, hash: createHash('sha256').update(body).digest('hex'), identity: randomUUID() };
    files.set(path, file);
    return send(response, 200, { identity: file.identity, hash: file.hash });
  }
  if (request.method === 'GET' && files.has(path)) { response.writeHead(200); return response.end(files.get(path).data); }
  send(response, 404, { error: 'Not found.' });
}).listen(Number(port), '127.0.0.1', () => console.log(`OneStop server stand-in on http://127.0.0.1:${port}`));
