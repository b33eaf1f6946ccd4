// Stand-in for the valritro.example server, for this machine only; stubs/server/setup.sh starts it.
// Serves the update manifest, the offline engine zip that it names, and a plain /dashboard page.
// Settings: VALRITRO_SHELL_VERSION (default 2.0.1) and VALRITRO_ENGINE_VERSION (default 1.0.0).
// Usage: node server.js ENGINE.zip CERT KEY
const https = require('https'), fs = require('fs'), crypto = require('crypto');
const [zip, cert, key] = process.argv.slice(2);
const site = 'https://valritro.example';
const shell = process.env.VALRITRO_SHELL_VERSION || '2.0.1';
const engine = process.env.VALRITRO_ENGINE_VERSION || '1.0.0';
const data = fs.readFileSync(zip);
const manifest = {
  shell: { version: shell, url: `${site}/downloads/windows/ValriTro-Setup-${shell}.exe` },
  engine: {
    version: engine, url: `${site}/downloads/windows/valritro-engine-${engine}.zip`,
    sha256: crypto.createHash('sha256').update(data).digest('hex'), size: data.length
  }
};
https.createServer({ cert: fs.readFileSync(cert), key: fs.readFileSync(key) }, (req, res) => {
  const at = req.url.split('?')[0];
  if (at === '/downloads/windows/valritro-windows.json') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(manifest));
  } else if (at === new URL(manifest.engine.url).pathname) {
    // Read at each request: the zip as it is now on disk.
    res.writeHead(200, { 'Content-Type': 'application/zip', 'Content-Length': fs.statSync(zip).size });
    fs.createReadStream(zip).pipe(res);
  } else if (at === '/dashboard') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!doctype html><title>ValriTro</title><h1>ValriTro online</h1><p>Dashboard</p>');
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(443, () => console.log('listening on 443'));
