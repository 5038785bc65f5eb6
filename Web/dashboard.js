// BRARANIX TIME dashboard: signs in and runs the operations the local server dispatches. Every
// POST carries the key from the fragment (/#key=...&tab=...) in X-Gym-Key and a JSON body.
"use strict";

// Field names: "x" text, "x[]" comma-separated list, "x?" checkbox sent as "true"/"false",
// "x!" checkbox sent as a JSON boolean, "x@" file sent as base64, "x^" file sent as a data URL.
// Blank fields are left out of the body.
var DEVICE = "id name adapter host port transport username password model location url token department levelIds isReader? capabilities[] icons[] akuApiProfile akuCardFormat akuTlsFingerprint doorCount doorNames[] doorRights planTemplate timeSection";
var OPERATIONS = {
  general: [
    ["/api/state", ""],
    ["/api/license", "code"],
    ["/api/maintenance/backup", ""],
    ["/api/maintenance/reset", "confirmation"],
    ["/api/gym/save", "name address phone logo^"],
    ["/api/defaults", "plan"],
    ["/api/user/save", "name role enabled? password permissions[]"]
  ],
  members: [
    ["/api/member/save", "id originalId name phone notes methods[] card accessPassword start end plan planReason deviceId deviceIds[] amount currency mobileTest?"],
    ["/api/member/renew", "id plan end amount currency"],
    ["/api/member/suspend", "id"],
    ["/api/member/sync", "id deviceId"],
    ["/api/plan/create", "name unit duration"],
    ["/api/plan/save", "id name unit duration price currency enabled?"],
    ["/api/points/adjust", "memberId delta reason"],
    ["/api/points/test-entry", "memberId eventId kind"],
    ["/api/mobile/link", "memberId"],
    ["/api/mobile/save", "enabled? notifications? publicOrigin"]
  ],
  devices: [
    ["/api/device/save", DEVICE],
    ["/api/device/remove", "id"],
    ["/api/device/icons", "deviceId icons[]"],
    ["/api/device/entry-monitor", "deviceId enabled? readers"],
    ["/api/connection/test-draft", DEVICE],
    ["/api/connection/certificate", "host port transport"],
    ["/api/connection/test", "deviceId"],
    ["/api/enrollment/capabilities", "deviceId webPort"],
    ["/api/enrollment/collect", "deviceId webPort method memberId finger"],
    ["/api/zk/probe", ""],
    ["/api/sync/verify", "memberId deviceId"],
    ["/api/sync/send", "deviceId memberId"],
    ["/api/sync/read", "deviceId"],
    ["/api/sync/import", "token ids[] confirm?"],
    ["/api/archive", "deviceId sn from to page"],
    ["/api/doors/list", "deviceId"],
    ["/api/door/open", "deviceId doorId seconds confirm?"],
    ["/api/door/state", "deviceId doorId"]
  ],
  attendance: [
    ["/api/attendance/state", ""],
    ["/api/attendance/report", "from to employee"],
    ["/api/attendance/punches/day", "date employee after"],
    ["/api/attendance/device-status", ""],
    ["/api/attendance/employee", "id autoId? name department start end active? shiftId applyShift? shift finish weekends grace arrivalGrace departureGrace earlyCheckIn earlyCheckOut breakMinutes salary overtime penalty currency paidLeavePeriod paidLeaveDays annualPaidLeaveDays carryPaidLeave? portalEmail card generateAccessCode? deviceIds[] blockedDeviceIds[] profilePhoto@"],
    ["/api/attendance/employee-photo", "id"],
    ["/api/attendance/shift", "id name shift finish weekends grace arrivalGrace departureGrace earlyCheckIn earlyCheckOut"],
    ["/api/attendance/department", "name"],
    ["/api/attendance/department/remove", "name"],
    ["/api/attendance/location", "name address phone logo^"],
    ["/api/attendance/late-arrival/settings", "multiplier"],
    ["/api/attendance/punch", "employee employees[] time kind reason"],
    ["/api/attendance/void", "id reason"],
    ["/api/attendance/correct-direction", "id previous"],
    ["/api/attendance/approve-overtime", "employee from to maxMinutes reason"],
    ["/api/attendance/revoke-overtime", "id reason"],
    ["/api/attendance/holidays", "dates[] reason"],
    ["/api/attendance/assign-leave", "employee kind reason dates[]"],
    ["/api/attendance/exception", "employee date kind reason amount"],
    ["/api/attendance/remove-exception", "id"],
    ["/api/attendance/contract", "id"],
    ["/api/attendance/contract/save", "id reference employer jobTitle workplace template terms termsMarkup"],
    ["/api/attendance/contract/attachment", "id"],
    ["/api/attendance/contract/attachment/save", "id fileName base64@"],
    ["/api/attendance/reader-capabilities", "deviceId webPort"],
    ["/api/attendance/reader", "deviceId enabled? methods[] webPort"],
    ["/api/attendance/capture-biometric", "deviceId method photo@"],
    ["/api/attendance/enroll-biometric", "token id"],
    ["/api/attendance/share", "id deviceIds[] tokens[] facePhoto@"],
    ["/api/attendance/clock", "device direction enabled? entry exit"],
    ["/api/attendance/sync/start", "device from to"],
    ["/api/attendance/sync/status", "device"],
    ["/api/attendance/sync/start-all", "date"],
    ["/api/attendance/sync/status-all", "date"],
    ["/api/attendance/people/preview", "device"],
    ["/api/attendance/people/import", "token ids[]"],
    ["/api/attendance/backup", ""],
    ["/api/attendance/reset", "confirmation"]
  ],
  portal: [
    ["/api/attendance/employee-portal/state", ""],
    ["/api/attendance/employee-portal/origin", "origin"],
    ["/api/attendance/employee-portal/lookup", ""],
    ["/api/attendance/employee-portal/verify", ""],
    ["/api/attendance/employee-portal/account", "employee action enabled?"],
    ["/api/attendance/employee-portal/release-phone", "employee"],
    ["/api/attendance/employee-portal/site", "name latitude longitude radius employees[] dates[] start end"],
    ["/api/attendance/employee-portal/site-update", "site name latitude longitude radius"],
    ["/api/attendance/employee-portal/site-delete", "site"],
    ["/api/attendance/employee-portal/shift", "site employee employees[] dates[] start end"],
    ["/api/attendance/employee-portal/requests", ""],
    ["/api/attendance/employee-portal/pending-count", ""],
    ["/api/attendance/employee-portal/leave", "id decision rejectionReason"],
    ["/api/attendance/employee-portal/attendance-photo", "request action"],
    ["/api/attendance/employee-portal/managers", ""],
    ["/api/attendance/employee-portal/manager-save", "name email password enabled?"],
    ["/api/attendance/employee-portal/link-notifications", ""],
    ["/api/attendance/employee-portal/unlink-notifications", ""],
    ["/api/attendance/employee-portal/recovery-check", ""],
    ["/api/attendance/employee-portal/recovery-startup", "enabled?"],
    ["/api/attendance/employee-portal/tunnel-save", "action host user remotePort identityFile knownHostsFile"]
  ],
  recovery: [
    ["/api/recovery/profile", ""],
    ["/api/recovery/settings", ""],
    ["/api/recovery/send", "purpose email"],
    ["/api/recovery/enroll", "email challengeId code"]
  ],
  updates: [
    ["/api/update/preferences", "save automatic"],
    ["/api/update/status", ""],
    ["/api/update/check", ""],
    ["/api/update/download", ""],
    ["/api/update/install", "confirmed"]
  ],
  online: [
    ["/api/online/status", ""],
    ["/api/online/save", "enabled? adminName adminPassword"],
    ["/api/online/management", "enabled?"],
    ["/api/online/provision", ""],
    ["/api/online/check", ""],
    ["/api/online/sync", ""]
  ]
};
var SIGN_IN = [
  ["/api/recovery/status", ""],
  ["/api/recovery/send", "purpose name email"],
  ["/api/recovery/verify-reset", "name email challengeId code"],
  ["/api/recovery/reset", "name email challengeId code resetToken password confirmation"],
  ["/api/start-fresh/send", "email"],
  ["/api/start-fresh", "email challengeId code name password confirmation confirmed!"]
];

var fragment = new URLSearchParams(location.hash.slice(1));
var key = fragment.get("key") || "";
var tab = fragment.get("tab") || "";
var host = window.chrome && window.chrome.webview;
var pending = null, poll = 0, gym = {};

function $(id) { return document.getElementById(id); }

function post(path, body) {
  return fetch(path, { method: "POST", headers: { "Content-Type": "application/json", "X-Gym-Key": key }, body: JSON.stringify(body || {}) })
    .then(function (response) { return response.json().catch(function () { return { error: "HTTP " + response.status }; }).then(function (data) { data = data || {}; data.httpStatus = response.status; return data; }); })
    .catch(function (error) { return { error: error.message }; });
}

function readFile(input, dataUrl) {
  return new Promise(function (resolve, reject) {
    var reader = new FileReader();
    reader.onload = function () { resolve(dataUrl ? reader.result : reader.result.slice(reader.result.indexOf(",") + 1)); };
    reader.onerror = function () { reject(reader.error); };
    reader.readAsDataURL(input.files[0]);
  });
}

// One form for one operation: an input per field, the JSON reply or its error below it.
function operationForm(path, fields, done) {
  var form = document.createElement("form"), inputs = [];
  form.className = "operation";
  fields.split(" ").filter(Boolean).forEach(function (spec) {
    var kind = /\[\]$/.test(spec) ? "list" : /[?!@^]$/.test(spec) ? spec.slice(-1) : "text";
    var name = spec.replace(/(\[\]|[?!@^])$/, ""), label = document.createElement("label"), input = document.createElement("input");
    input.name = name;
    input.type = kind == "?" || kind == "!" ? "checkbox" : kind == "@" || kind == "^" ? "file" : /password|confirmation/i.test(name) ? "password" : "text";
    if (kind == "list") input.placeholder = "a, b, c";
    label.textContent = name + " ";
    label.appendChild(input);
    form.appendChild(label);
    inputs.push({ input: input, kind: kind });
  });
  var button = document.createElement("button"), output = document.createElement("pre");
  button.textContent = "Run";
  form.appendChild(button);
  if (path == "/api/attendance/report") {
    var print = document.createElement("button");
    print.type = "button"; print.textContent = "Print";
    print.onclick = function () { if (host) host.postMessage("attendance-print"); else window.print(); };
    form.appendChild(print);
  }
  form.appendChild(output);
  form.onsubmit = function (event) {
    event.preventDefault();
    var body = {};
    Promise.all(inputs.map(function (item) {
      var input = item.input, value = input.value.trim();
      if (item.kind == "?") body[input.name] = input.checked ? "true" : "false";
      else if (item.kind == "!") body[input.name] = input.checked;
      else if (item.kind == "@" || item.kind == "^") {
        if (input.files.length) return readFile(input, item.kind == "^").then(function (text) { body[input.name] = text; });
        // With no new file chosen, the club profile keeps its stored logo.
        if (input.name == "logo" && gym.logo) body.logo = gym.logo;
      }
      else if (item.kind == "list") { if (value) body[input.name] = value.split(",").map(function (x) { return x.trim(); }).filter(Boolean); }
      else if (value) body[input.name] = input.type == "password" ? input.value : value;
    })).then(function () { output.textContent = "…"; return post(path, body); }).then(function (reply) {
      show(reply, output, form);
      if (!reply.error && done) done(reply);
    });
  };
  return form;
}

// Shows a reply. Reply values fill same-named fields of the form that sent it, if any.
function show(reply, output, form) {
  var shown = Object.assign({}, reply); delete shown.httpStatus;
  // A file offered as a link is not printed.
  if (typeof reply.base64 == "string" && reply.fileName) delete shown.base64;
  output.textContent = reply.error ? "Error: " + reply.error : JSON.stringify(shown, null, 2);
  if (reply.activationRequired || reply.license && reply.license.active === false) licence(reply.error || reply.license && reply.license.message);
  if (reply.httpStatus == 401) signIn();
  if (form) Object.keys(shown).forEach(function (name) {
    if (typeof shown[name] == "string" && name != "message") form.querySelectorAll("input[type=text][name='" + name + "']").forEach(function (input) { input.value = shown[name]; });
  });
  if (typeof reply.url == "string" && reply.url.indexOf("/api/attendance/backup-download?ticket=") == 0) {
    if (host) host.postMessage(reply.url);
    else { var link = document.createElement("a"); link.href = reply.url; link.textContent = "Download backup"; output.appendChild(document.createElement("br")); output.appendChild(link); }
  }
  if (typeof reply.base64 == "string" && reply.fileName) {
    var file = document.createElement("a");
    file.href = URL.createObjectURL(new Blob([Uint8Array.from(atob(reply.base64), function (c) { return c.charCodeAt(0); })]));
    file.download = reply.fileName; file.textContent = "Download " + reply.fileName;
    output.appendChild(document.createElement("br")); output.appendChild(file);
  }
}

function only(id) {
  ["setup", "signin", "main"].forEach(function (name) { $(name).hidden = name != id; });
  $("logout").hidden = id != "main";
}

function licence(message) {
  $("licence").hidden = false;
  $("licence-message").textContent = message || "Activate BRARANIX TIME to continue.";
}

function signIn() {
  clearInterval(poll); poll = 0;
  if (!$("main").hidden) $("who").textContent = "";
  $("licence").hidden = true;
  only("signin");
}

function loadState() {
  post("/api/state").then(function (state) {
    if (state.httpStatus == 401) return signIn();
    only("main");
    $("who").textContent = state.user ? "Signed in as " + (state.user.name || state.user) : "";
    gym = state.gym || {};
    show(state, $("state"));
    post("/api/attendance/state").then(function (attendance) { show(attendance, $("attendance-state")); });
    if (!poll) { checkRequests(); poll = setInterval(checkRequests, 30000); }
  });
}

// Inside the desktop window a growing pending-request count plays the request sound.
function checkRequests() {
  post("/api/attendance/employee-portal/pending-count").then(function (reply) {
    if (typeof reply.pending != "number") return;
    if (pending !== null && reply.pending > pending && host) host.postMessage("attendance-request-sound");
    pending = reply.pending;
  });
}

function table(rows) {
  var element = document.createElement("table");
  rows.forEach(function (row) {
    var line = element.insertRow();
    line.insertCell().textContent = row[0];
    line.insertCell().appendChild(operationForm(row[0], row[1], /\blogo\^/.test(row[1]) ? loadState : null));
  });
  return element;
}

function start() {
  if (!key) { $("notice").hidden = false; $("notice").textContent = "Open the dashboard from BRARANIX TIME on this PC."; }
  $("setup").appendChild(operationForm("/api/setup", "name password confirmation recoveryEmail skipRecovery?", loadState));
  $("signin").insertBefore(operationForm("/api/login", "name password remember!", loadState), $("recovery"));
  $("recovery").appendChild(table(SIGN_IN));
  $("licence").appendChild(operationForm("/api/license", "code", function () { $("licence").hidden = true; loadState(); }));
  // After a sign-out the page starts clean, as when first opened with its key.
  $("logout").onclick = function () { post("/api/logout").then(function () { location.reload(); }); };
  $("refresh").onclick = loadState;
  Object.keys(OPERATIONS).forEach(function (group) {
    var details = document.createElement("details"), summary = document.createElement("summary");
    details.id = "tab-" + group; summary.textContent = group;
    details.appendChild(summary);
    details.appendChild(table(OPERATIONS[group]));
    details.open = group == tab;
    $("operations").appendChild(details);
  });
  fetch("/api/info").then(function (response) { return response.json(); }).then(function (info) {
    $("who").textContent = info.application + " " + info.version + (info.demo ? " · demo" : "");
    if (info.needsSetup) only("setup"); else loadState();
    if (tab && $("tab-" + tab)) $("tab-" + tab).scrollIntoView();
  });
}

start();
