// Stand-in for the game's Node server (the real one is not part of this repository): answers the
// launcher's health and account checks and serves the bundle's spiresofazeroth/ folder on 127.0.0.1
// at the port given as its argument. A line "shutdown" on standard input ends it, as does the end of
// that input when the launcher started it (ECOS_DESKTOP_PARENT).
import { createServer } from 'node:http';
import { readFile } from 'node:fs/promises';
import { createInterface } from 'node:readline';
import { fileURLToPath } from 'node:url';
import path from 'node:path';

const game = fileURLToPath(new URL('../../spiresofazeroth/', import.meta.url));
const types = { '.html': 'text/html; charset=utf-8', '.json': 'application/json; charset=utf-8' };

const server = createServer(async (request, response) => {
  const reply = (status, type, body) => { response.writeHead(status, { 'Content-Type': type }); response.end(body); };
  const { pathname } = new URL(request.url, 'http://127.0.0.1');
  if (pathname === '/api/arena/health') return reply(200, types['.json'], JSON.stringify({ ok: true, protocol: 1, socialProtocol: 3, requestGuards: true }));
  if (pathname === '/api/account/state') return reply(200, types['.json'], JSON.stringify({ authenticated: false }));
  if (pathname.startsWith('/spiresofazeroth/')) {
    try {
      let file = path.join(game, decodeURIComponent(pathname.slice('/spiresofazeroth/'.length)));
      if (file === game) file += 'index.html';
      if (file.startsWith(game)) return reply(200, types[path.extname(file)] || 'application/octet-stream', await readFile(file));
    } catch {}
  }
  reply(404, 'text/plain; charset=utf-8', 'No encontrado');
});
server.listen(Number(process.argv[2] || process.env.PORT), '127.0.0.1');

const input = createInterface({ input: process.stdin });
input.on('line', (line) => { if (line.trim() === 'shutdown') process.exit(0); });
if (process.env.ECOS_DESKTOP_PARENT === '1') input.on('close', () => process.exit(0));
