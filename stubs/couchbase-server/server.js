// Stand-in for Couchbase Server, for CouchbaseImportExport only: one bucket kept in memory (name from the
// first argument, "default" when none), on 127.0.0.1, answering what CouchbaseNetClient 2.5.0 sends for this
// program: the memcached binary protocol on port 11210 and view queries over HTTP on port 8092.
'use strict';
const net = require('net'), http = require('http'), vm = require('vm');

const bucket = process.argv[2] || 'default';
const documents = new Map(); // key -> {flags, value, cas}
const designDocuments = new Map(); // design document name -> views
let lastCas = 0n;

const clusterConfig = JSON.stringify({
  rev: 1, name: bucket, nodeLocator: 'vbucket', bucketCapabilities: ['couchapi'],
  nodes: [{hostname: '127.0.0.1:8091', couchApiBase: `http://127.0.0.1:8092/${bucket}`, ports: {direct: 11210}}],
  nodesExt: [{services: {mgmt: 8091, kv: 11210, capi: 8092}}],
  vBucketServerMap: {hashAlgorithm: 'CRC', numReplicas: 0, serverList: ['127.0.0.1:11210'],
    vBucketMap: Array.from({length: 64}, () => [0])}
});

function respond(request, status, extras = Buffer.alloc(0), value = Buffer.alloc(0), cas = 0n) {
  const header = Buffer.alloc(24);
  header[0] = 0x81;
  header[1] = request.opcode;
  header[4] = extras.length;
  header.writeUInt16BE(status, 6);
  header.writeUInt32BE(extras.length + value.length, 8);
  header.writeUInt32BE(request.opaque, 12);
  header.writeBigUInt64BE(cas, 16);
  return Buffer.concat([header, extras, value]);
}

function handle(request) {
  switch (request.opcode) {
    case 0x20: // list SASL mechanisms
      return respond(request, 0, undefined, Buffer.from('PLAIN'));
    case 0x21: // SASL auth: "\0user\0password", the user being the bucket
      return respond(request, request.value.toString().split('\0')[1] === bucket ? 0 : 0x20);
    case 0x1f: // HELLO: no features
      return respond(request, 0);
    case 0xb5: // get cluster config
      return respond(request, 0, undefined, Buffer.from(clusterConfig));
    case 0x01: { // SET: extras are flags and expiry; values over 20 MiB are refused (E2BIG), as by the server
      if (request.value.length > 20 * 1024 * 1024) return respond(request, 0x03);
      const document = {flags: request.extras.subarray(0, 4), value: request.value, cas: ++lastCas};
      documents.set(request.key, document);
      return respond(request, 0, undefined, undefined, document.cas);
    }
    case 0x00: { // GET
      const document = documents.get(request.key);
      return document ? respond(request, 0, document.flags, document.value, document.cas) : respond(request, 0x01);
    }
    default:
      return respond(request, 0x81);
  }
}

net.createServer(socket => {
  let pending = Buffer.alloc(0);
  socket.on('data', chunk => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 24 && pending.length >= 24 + pending.readUInt32BE(8)) {
      const keyLength = pending.readUInt16BE(2), extrasLength = pending[4], bodyLength = pending.readUInt32BE(8);
      const body = pending.subarray(24, 24 + bodyLength);
      socket.write(handle({
        opcode: pending[1], opaque: pending.readUInt32BE(12), extras: body.subarray(0, extrasLength),
        key: body.subarray(extrasLength, extrasLength + keyLength).toString(), value: body.subarray(extrasLength + keyLength)
      }));
      pending = pending.subarray(24 + bodyLength);
    }
  });
  socket.on('error', () => {});
}).listen(11210, '127.0.0.1');

function parseDocument(value) {
  try { return JSON.parse(value); } catch (e) { return value.toString(); }
}

// /<bucket>/_design/<ddoc> (PUT stores it) and /<bucket>/_design/<ddoc>/_view/<view> (GET runs it)
http.createServer((request, response) => {
  let body = '';
  request.on('data', chunk => body += chunk);
  request.on('end', () => {
    const [, bucketName, design, ddoc, viewPart, viewName] = new URL(request.url, 'http://127.0.0.1').pathname.split('/').map(decodeURIComponent);
    const send = (status, answer) => {
      response.writeHead(status, {'Content-Type': 'application/json'});
      response.end(JSON.stringify(answer));
    };
    if (bucketName === bucket && design === '_design' && request.method === 'PUT') {
      designDocuments.set(ddoc, JSON.parse(body).views);
      return send(201, {ok: true, id: `_design/${ddoc}`});
    }
    const view = bucketName === bucket && design === '_design' && viewPart === '_view' && (designDocuments.get(ddoc) || {})[viewName];
    if (!view) {
      return send(404, {error: 'not_found', reason: `no view ${ddoc}/${viewName}`});
    }
    const rows = [];
    let id;
    const map = vm.runInNewContext(`(${view.map})`, {emit: (key, value) => rows.push({id, key, value: value === undefined ? null : value})});
    for (const [key, document] of documents) {
      id = key;
      map(parseDocument(document.value), {id: key});
    }
    rows.sort((a, b) => a.key < b.key ? -1 : a.key > b.key ? 1 : 0);
    send(200, {total_rows: rows.length, rows});
  });
}).listen(8092, '127.0.0.1');
