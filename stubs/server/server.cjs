// Stand-in for the Node server that zaldebex-svc hosts: listens on 127.0.0.1 at $PORT and answers
// GET /api/health with the version of the package.json beside it.
const http = require('http');
const path = require('path');
const fs = require('fs');

const port = Number(process.env.PORT) || 5173;
const version = JSON.parse(fs.readFileSync(path.join(__dirname, 'package.json'), 'utf8')).version;

http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ version: version }));
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(port, '127.0.0.1', () => console.log('server ' + version + ' listening on 127.0.0.1:' + port));
