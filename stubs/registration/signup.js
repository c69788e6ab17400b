// Stands in for the registration script the Registration page runs with Node.js (NodeRuntime): the real
// one signs up a demo trading account on the broker's site. This one makes no network call: it checks
// its arguments as NodeRuntime.CreateStartInfo passes them (`<days> <headed 0|1>`), makes a demo login
// for that many days and prints the result line NodeRuntime.ParseAuthResponse reads, one JSON object:
//   {"ok":true,"login":...,"password":...,"server":...,"professional":false,"days":N}
// or, for arguments it cannot use, {"ok":false,"type":"arguments","message":...} with exit code 1.
// The build copies it beside the app where NodeRuntime looks (NodeScriptDirName/NodeScriptFileName).
'use strict';
const crypto = require('crypto');

const [daysArg, headedArg] = process.argv.slice(2);
const days = Number(daysArg);
if (!Number.isInteger(days) || days <= 0 || !['0', '1'].includes(headedArg)) {
  console.log(JSON.stringify({ ok: false, type: 'arguments', message: 'expected <days> <0|1>, got: ' + process.argv.slice(2).join(' ') }));
  process.exit(1);
}

console.log('demo sign-up for ' + days + ' days' + (headedArg === '1' ? ' (visible browser requested; none is opened)' : ''));
// An eight-digit login and a twelve-character password, fresh for every run.
const login = String(10000000 + crypto.randomInt(90000000));
const password = crypto.randomBytes(9).toString('base64').replace(/[+/]/g, 'x');
const expires = new Date(Date.now() + days * 86400000).toISOString().slice(0, 10);
console.log('account ' + login + ' valid until ' + expires);
console.log(JSON.stringify({ ok: true, login, password, server: 'Demo', professional: false, days }));
