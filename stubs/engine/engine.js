// Stand-in for ValriTro's offline engine (engine/engine.js in the engine zip), for this machine only.
// Started as: node engine.js --user-data DIR. Prints one JSON object a line: {"status"} while it starts,
// {"error"} if it can't, {"url"} once its page is served on 127.0.0.1. Its data folder is DIR/pgdata, made
// with a PG_VERSION file at the first start, in place of the database's. Stops on "stop" or when stdin closes.
const fs = require('fs'), http = require('http'), path = require('path');
const say = (o) => process.stdout.write(JSON.stringify(o) + '\n');
const i = process.argv.indexOf('--user-data');
if (i < 0 || !process.argv[i + 1]) { say({ error: 'No --user-data folder was given.' }); process.exit(1); }
const pgdata = path.join(process.argv[i + 1], 'pgdata');
say({ status: 'Starting the database…' });
try {
  if (!fs.existsSync(path.join(pgdata, 'PG_VERSION'))) {
    fs.mkdirSync(pgdata, { recursive: true });
    fs.writeFileSync(path.join(pgdata, 'PG_VERSION'), '15\n');
  }
} catch (e) { say({ error: 'The data folder could not be made: ' + e.message }); process.exit(1); }
say({ status: 'Opening ValriTro…' });
const server = http.createServer((req, res) => {
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end('<!doctype html><title>ValriTro</title><h1>ValriTro (offline)</h1><p>Data: ' + pgdata + '</p>');
});
server.on('error', (e) => { say({ error: e.message }); process.exit(1); });
server.listen(0, '127.0.0.1', () => say({ url: 'http://localhost:' + server.address().port + '/' }));
const stop = () => { server.close(); process.exit(0); };
process.stdin.on('data', (d) => { if (String(d).includes('stop')) stop(); });
process.stdin.on('end', stop);
