/*
 * Replacement Ambient Weather server (a stand-in for the Ambient Weather cloud, for local runs and
 * tests only). It keeps the accounts it was started with in memory and serves:
 *   GET /v1/devices?apiKey=..&applicationKey=..   the account's stations with their last data
 *   GET /report?macAddress=..&tempf=..            a station's report (Ambient field names); it
 *       becomes the station's lastData and is pushed as a 'data' event to subscribed sockets.
 *       dateutc (epoch ms or date text) sets the time, now when absent; apiKey adds an unknown
 *       station to that account.
 *   Socket.IO (Engine.IO 4)                       'subscribe' {apiKeys} answers 'subscribed'
 *       {devices, invalidApiKeys}; an unknown applicationKey is refused with a 401 reason.
 * Usage: node server.js ACCOUNTS.json [PORT]   (listens on 127.0.0.1, PORT 8123 by default)
 */
'use strict';
const fs = require('fs');
const http = require('http');
const { Server } = require('socket.io');

const accounts = JSON.parse(fs.readFileSync(process.argv[2], 'utf8'));
const started = Date.now();
for (const stations of Object.values(accounts.apiKeys)) {
  for (const station of stations) {
    station.lastData = Object.assign({ date: started }, station.lastData);
  }
}
const lastCall = new Map();      // api key -> time of its last device list request

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function findStation(mac) {
  for (const [apiKey, stations] of Object.entries(accounts.apiKeys)) {
    const station = stations.find(s => s.macAddress === mac);
    if (station) return { apiKey, station };
  }
  return null;
}

function devices(req, res, query) {
  const apiKey = query.get('apiKey');
  if (!accounts.applicationKeys.includes(query.get('applicationKey')) || !accounts.apiKeys[apiKey]) {
    return send(res, 401, { error: 'apiKey-invalid' });
  }
  const now = Date.now();
  const last = lastCall.get(apiKey) || 0;
  lastCall.set(apiKey, now);
  if (now - last < 1000) return send(res, 429, { error: 'above-user-rate-limit' });
  send(res, 200, accounts.apiKeys[apiKey]);
}

function report(req, res, query) {
  const mac = query.get('macAddress') || '';
  let found = findStation(mac);
  if (!found && accounts.apiKeys[query.get('apiKey')]) {
    const station = { macAddress: mac, info: { name: mac }, lastData: {} };
    accounts.apiKeys[query.get('apiKey')].push(station);
    found = { apiKey: query.get('apiKey'), station };
  }
  if (!mac || !found) return send(res, 404, { error: 'unknown station' });

  const data = {};
  for (const [key, value] of query) {
    if (key === 'macAddress' || key === 'apiKey') continue;
    data[key] = value !== '' && !isNaN(Number(value)) ? Number(value) : value;
  }
  const when = typeof data.dateutc === 'number' ? data.dateutc : Date.parse(data.dateutc ? data.dateutc + 'Z' : '');
  data.dateutc = data.date = isNaN(when) ? Date.now() : when;
  found.station.lastData = data;
  io.to(found.apiKey).emit('data', Object.assign({ macAddress: mac }, data));
  send(res, 200, { ok: true });
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  if (req.method === 'GET' && url.pathname === '/v1/devices') return devices(req, res, url.searchParams);
  if (url.pathname === '/report') return report(req, res, url.searchParams);
  send(res, 404, { error: 'not found' });
});

const io = new Server(server);
io.use((socket, next) => {
  if (accounts.applicationKeys.includes(socket.handshake.query.applicationKey)) return next();
  next(new Error('401 Unauthorized - applicationKey invalid'));
});
io.on('connection', socket => {
  socket.on('subscribe', message => {
    const result = { devices: [], invalidApiKeys: [] };
    for (const apiKey of (message && message.apiKeys) || []) {
      if (!accounts.apiKeys[apiKey]) { result.invalidApiKeys.push(apiKey); continue; }
      socket.join(apiKey);
      result.devices.push(...accounts.apiKeys[apiKey]);
    }
    socket.emit('subscribed', result);
  });
});

server.listen(Number(process.argv[3] || 8123), '127.0.0.1', () => {
  console.log('listening on http://127.0.0.1:' + server.address().port);
});
