// BRARANIX TIME employee portal (/employee/) and manager review (/employee/?manager=1). Every call
// is a JSON POST to /employee/api/<action>. The same file is the notification service worker.
"use strict";

if (typeof window === "undefined") {
  // Service worker: a push carries JSON {message, section}.
  self.addEventListener("push", function (event) {
    var data = {};
    try { data = event.data.json(); } catch (e) { }
    event.waitUntil(self.registration.showNotification("BRARANIX TIME", { body: data.message || "", icon: "assets/braranix-time-home-192.png", data: data }));
  });
  self.addEventListener("notificationclick", function (event) {
    event.notification.close();
    event.waitUntil(self.clients.matchAll({ type: "window" }).then(function (open) {
      return open.length ? open[0].focus() : self.clients.openWindow(self.registration.scope);
    }));
  });
} else {
  var fragment = new URLSearchParams(location.hash.slice(1));
  var invite = fragment.get("invite") || "", pairingCode = fragment.get("notify") || "";
  // A manager pairing link (#notify=<code>) opens manager review too.
  var manager = new URLSearchParams(location.search).get("manager") === "1" || pairingCode != "";
  var challenge = "", email = "", state = null;

  var $ = function (id) { return document.getElementById(id); };
  var say = function (text) { $("message").textContent = text || ""; };
  var only = function () {
    var shown = Array.prototype.slice.call(arguments);
    ["signin", "setup", "change", "home", "manager-pair", "manager-signin", "review"].forEach(function (name) { $(name).hidden = shown.indexOf(name) < 0; });
    $("logout").hidden = shown.indexOf("home") < 0 && shown.indexOf("review") < 0;
  };
  var values = function (form) {
    var body = {};
    Array.prototype.forEach.call(form.elements, function (input) {
      if (input.name) body[input.name] = input.type == "checkbox" ? input.checked : input.value;
    });
    return body;
  };
  var api = function (action, body) {
    return fetch("api/" + action, { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify(body || {}) })
      .then(function (response) {
        return response.json().catch(function () { return {}; }).then(function (data) {
          data = data || {};
          if (!response.ok) throw Object.assign(new Error(data.error || data.message || "HTTP " + response.status), { status: response.status });
          return data;
        });
      });
  };
  var fail = function (error) { say(error.message); };
  var onSubmit = function (id, handler) {
    $(id).onsubmit = function (event) { event.preventDefault(); say(""); handler(values(event.target), event.target); };
  };
  var button = function (text, handler) {
    var element = document.createElement("button");
    element.type = "button"; element.textContent = text; element.onclick = handler;
    return element;
  };
  var list = function (target, rows, columns, actions) {
    var table = document.createElement("table");
    $(target).textContent = "";
    if (!rows || !rows.length) { $(target).textContent = "None."; return; }
    rows.forEach(function (row) {
      var line = table.insertRow();
      columns.forEach(function (name) { line.insertCell().textContent = row[name] == null ? "" : row[name]; });
      if (actions) actions(row).forEach(function (element) { line.insertCell().appendChild(element); });
    });
    $(target).appendChild(table);
  };

  // Push subscription for this browser, made with the server's public key.
  var base64Bytes = function (text) {
    var raw = atob((text + "===".slice((text.length + 3) % 4)).replace(/-/g, "+").replace(/_/g, "/"));
    return Uint8Array.from(raw, function (c) { return c.charCodeAt(0); });
  };
  var registration = function () {
    if (!("serviceWorker" in navigator) || !("PushManager" in window)) return Promise.reject(new Error("This browser does not support notifications."));
    return navigator.serviceWorker.register("portal.js").then(function () { return navigator.serviceWorker.ready; });
  };
  var currentSubscription = function () {
    if (!("serviceWorker" in navigator)) return Promise.resolve(null);
    return navigator.serviceWorker.getRegistration().then(function (found) { return found ? found.pushManager.getSubscription() : null; });
  };
  var keys = function (subscription) {
    var json = subscription ? subscription.toJSON() : { keys: {} };
    return { endpoint: json.endpoint || "", receiver: json.keys.p256dh || "", auth: json.keys.auth || "" };
  };
  var subscribe = function (extra) {
    return registration().then(function (ready) {
      return api("state", Object.assign({ notificationAction: "key" }, extra)).then(function (reply) {
        return ready.pushManager.subscribe({ userVisibleOnly: true, applicationServerKey: base64Bytes(reply.key) });
      });
    }).then(function (subscription) {
      return api("state", Object.assign({ notificationAction: "subscribe", language: (navigator.language || "en").slice(0, 2) }, extra, keys(subscription)));
    });
  };

  // Employee portal.
  var loadState = function () {
    return api("state").then(function (reply) {
      if (reply.mustChangePassword) { only("change"); say("Change the initial password to continue."); return; }
      state = reply;
      only("home");
      $("employee-name").textContent = reply.employee.name + " (" + reply.employee.id + ")";
      $("payslip").elements.month.value = reply.payrollMonth;
      var notices = $("notices");
      notices.textContent = "";
      ["requests", "sites"].forEach(function (section) {
        var notice = reply.notices[section];
        if (!notice.unread) return;
        var line = document.createElement("p");
        line.textContent = notice.unread + " new " + (section == "sites" ? "work site" : "request") + " notice(s) ";
        line.appendChild(button("Mark read", function () { api("state", { action: "read-notices", section: section, sequence: String(notice.sequence) }).then(loadState, fail); }));
        notices.appendChild(line);
      });
      if (reply.balance) {
        var balance = document.createElement("p");
        balance.textContent = "Paid leave (" + reply.balance.period + "): used " + reply.balance.used + ", remaining " + (reply.balance.remaining == null ? "—" : reply.balance.remaining);
        notices.appendChild(balance);
      }
      list("shifts", reply.shifts, ["site", "date", "begin", "end"], shiftActions);
      list("requests", reply.leave.concat(reply.photoRequests), ["kind", "from", "to", "date", "siteName", "status", "reason", "rejectionReason"]);
      list("punches", reply.punches, ["time", "kind", "siteName", "source"]);
    }).catch(function (error) {
      // Before a first state, any refusal (such as a locked licence) leaves the sign-in open.
      if (error.status == 401 || !state) only(invite ? "setup" : "signin");
      if (error.status != 401) fail(error);
    });
  };
  var shiftActions = function (shift) {
    var photo = document.createElement("input");
    photo.type = "file"; photo.accept = "image/*"; photo.setAttribute("capture", "environment");
    return [
      button("Clock in", function () { clock(shift, "in"); }),
      button("Clock out", function () { clock(shift, "out"); }),
      photo,
      button("Send photo (in)", function () { sendPhoto(shift, "in", photo); }),
      button("Send photo (out)", function () { sendPhoto(shift, "out", photo); })
    ];
  };
  var clock = function (shift, kind) {
    if (!navigator.geolocation) return say("This browser cannot share its location.");
    say("Reading your location…");
    navigator.geolocation.getCurrentPosition(function (position) {
      api("clock", { site: shift.site, date: shift.date, kind: kind, latitude: position.coords.latitude, longitude: position.coords.longitude, accuracy: position.coords.accuracy })
        .then(function (reply) { say(reply.message); loadState(); }, fail);
    }, function (error) { say(error.message); }, { enableHighAccuracy: true, timeout: 30000, maximumAge: 0 });
  };
  // The photo is redrawn as a JPEG of at most 1280 pixels and 160000 base64 characters, then sent
  // in the chunk size the server returns.
  var sendPhoto = function (shift, kind, input) {
    if (!input.files.length) return say("Choose a photo first.");
    var reader = new FileReader();
    reader.onload = function () {
      var image = new Image();
      image.onload = function () {
        var scale = Math.min(1, 1280 / Math.max(image.width, image.height)), canvas = document.createElement("canvas"), data = "", quality = 0.85;
        canvas.width = Math.round(image.width * scale); canvas.height = Math.round(image.height * scale);
        canvas.getContext("2d").drawImage(image, 0, 0, canvas.width, canvas.height);
        do { data = canvas.toDataURL("image/jpeg", quality).split(",")[1]; quality -= 0.15; } while (data.length > 160000 && quality > 0.1);
        api("clock", { photoAction: "start", site: shift.site, date: shift.date, kind: kind, length: String(data.length) }).then(function (started) {
          var next = function (offset) {
            return api("clock", { photoAction: "chunk", upload: started.upload, offset: String(offset), chunk: data.substr(offset, started.chunkSize) }).then(function (reply) {
              return reply.complete ? reply : next(offset + started.chunkSize);
            });
          };
          return next(0);
        }).then(function (reply) { say(reply.message); loadState(); }, fail);
      };
      image.src = reader.result;
    };
    reader.readAsDataURL(input.files[0]);
  };

  var startEmployee = function () {
    onSubmit("login", function (body) { api("login", body).then(loadState, fail); });
    onSubmit("recovery-code", function (body) { email = body.email; api("recovery-code", body).then(function (reply) { challenge = reply.challengeId; say(reply.message); }, fail); });
    onSubmit("recovery", function (body) {
      api("recovery", Object.assign(body, { email: email, challengeId: challenge })).then(function (reply) { say(reply.message); }, fail);
    });
    onSubmit("setup-code", function (body) { email = body.email; api("setup-code", { invite: invite, email: email }).then(function (reply) { challenge = reply.challengeId; say(reply.message); }, fail); });
    onSubmit("setup-finish", function (body) {
      api("setup", { invite: invite, email: email, challengeId: challenge, code: body.code }).then(function (reply) {
        invite = ""; history.replaceState(null, "", location.pathname); only("signin"); say(reply.message);
      }, fail);
    });
    onSubmit("change-password", function (body) {
      api("state", Object.assign(body, { action: "change-password" })).then(function (reply) {
        say(reply.message);
        if (reply.remembered) loadState(); else only("signin");
      }, fail);
    });
    onSubmit("leave", function (body) { api("leave", body).then(function (reply) { say(reply.message); loadState(); }, fail); });
    onSubmit("payslip", function (body) {
      api("state", { action: "monthly-payslip", month: body.month }).then(function (reply) {
        $("payslip-result").textContent = reply.payslip ? JSON.stringify(reply.payslip, null, 2) : "No payslip for this month.";
      }, fail);
    });
    $("show-change").onclick = function () { only("change"); };
    $("notify-on").onclick = function () { subscribe({}).then(function () { say("Notifications enabled."); }, fail); };
    $("notify-off").onclick = function () {
      currentSubscription().then(function (subscription) {
        if (!subscription) return say("Notifications are off.");
        return api("state", { notificationAction: "disable", endpoint: subscription.endpoint }).then(function (reply) {
          if (!reply.keepSubscription) subscription.unsubscribe();
          say("Notifications disabled.");
        });
      }).catch(fail);
    };
    $("logout").onclick = function () { api("logout").then(function () { only("signin"); }, fail); };
    if (invite) only("setup"); else loadState();
  };

  // Manager review: every action carries this browser's push keys and the review session.
  var review = function (action, body) {
    return currentSubscription().then(function (subscription) {
      return api("state", Object.assign({ notificationAction: "manager-review-" + action, managerSession: sessionStorage.getItem("managerSession") || "" }, keys(subscription), body));
    });
  };
  var loadReview = function () {
    return review("requests").then(function (reply) {
      only("review");
      list("review-requests", reply.requests, ["employee", "kind", "from", "to", "startTime", "endTime", "reason"], function (row) {
        var reason = document.createElement("input");
        reason.placeholder = "Rejection reason";
        return [
          button("Approve", function () { review("leave", { id: row.id, decision: "approved" }).then(loadReview, fail); }),
          reason,
          button("Reject", function () { review("leave", { id: row.id, decision: "rejected", rejectionReason: reason.value }).then(loadReview, fail); })
        ];
      });
      list("review-photos", reply.photos, ["employee", "kind", "siteName", "time"], function (row) {
        var picture = document.createElement("img");
        picture.alt = "";
        return [
          button("View", function () { review("photo", { request: row.id, action: "view" }).then(function (photo) { picture.src = photo.dataUrl; }, fail); }),
          picture,
          button("Approve", function () { review("photo", { request: row.id, action: "approved" }).then(loadReview, fail); }),
          button("Reject", function () { review("photo", { request: row.id, action: "rejected" }).then(loadReview, fail); })
        ];
      });
    }, function (error) { only("manager-signin"); fail(error); });
  };
  var pair = function (code) {
    return subscribe({ pairingCode: code }).then(function () {
      history.replaceState(null, "", location.pathname + location.search);
      only("manager-signin"); say("This browser now receives manager notifications. Sign in to review.");
    }, fail);
  };
  var startManager = function () {
    $("heading").textContent = "BRARANIX TIME · Manager";
    $("pair").onclick = function () { if (pairingCode) pair(pairingCode); else say("Open the manager link from BRARANIX TIME, or verify your manager email."); };
    onSubmit("manager-email-send", function (body) {
      email = body.email;
      api("state", { notificationAction: "manager-email-send", email: email }).then(function (reply) { challenge = reply.result; say("If the email matches a manager, a code has been sent."); }, fail);
    });
    onSubmit("manager-email-verify", function (body) {
      api("state", { notificationAction: "manager-email-verify", email: email, challengeId: challenge, code: body.code }).then(function (reply) { return pair(reply.link); }, fail);
    });
    onSubmit("manager-login", function (body) {
      review("login", body).then(function (reply) {
        if (reply.phoneSession) sessionStorage.setItem("managerSession", reply.phoneSession);
        return loadReview();
      }).catch(fail);
    });
    onSubmit("review-punches", function (body) {
      review("punches", body).then(function (reply) { list("review-punches-result", reply.punches, ["time", "kind", "employee", "siteName", "deviceName"]); }, fail);
    });
    onSubmit("review-sites", function (body) {
      review("work-sites", body).then(function (reply) { $("review-sites-result").textContent = JSON.stringify(reply, null, 2); }, fail);
    });
    $("review-refresh").onclick = function () { loadReview(); };
    $("logout").onclick = function () {
      review("logout").then(function () { sessionStorage.removeItem("managerSession"); only("manager-signin"); }, fail);
    };
    // An unlinked browser shows the pairing forms beside the sign-in.
    only("manager-pair", "manager-signin");
    if (pairingCode) pair(pairingCode);
    currentSubscription().then(function (subscription) {
      if (pairingCode || !subscription) return;
      return api("state", Object.assign({ notificationAction: "manager-status" }, keys(subscription))).then(function (status) {
        if (!status.enabled) return;
        only("manager-signin");
        return review("resume").then(function (reply) { if (reply.loggedIn) return loadReview(); });
      });
    }).catch(fail);
  };

  if (manager) startManager(); else startEmployee();
}
