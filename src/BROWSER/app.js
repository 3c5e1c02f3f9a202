"use strict";
// Plain browser view of W1: login with the Arbeitsplatz-Code, pick a competition, open a
// participant (which locks it at W1), enter the series and save.
(function () {
  var csrf = "";
  var competition = null;
  var editing = null;
  function $(id) { return document.getElementById(id); }
  function show(id, visible) { $(id).classList.toggle("hidden", !visible); }
  function say(text, ok) { $("message").textContent = text || ""; $("message").className = ok ? "message ok" : "message"; }
  function installationId() {
    var id = localStorage.getItem("w1130-installation");
    if (!/^[0-9a-f]{32}$/.test(id || "")) {
      var bytes = new Uint8Array(16); crypto.getRandomValues(bytes);
      id = Array.prototype.map.call(bytes, function (b) { return ("0" + b.toString(16)).slice(-2); }).join("");
      localStorage.setItem("w1130-installation", id);
    }
    return id;
  }
  function api(method, path, body) {
    var options = { method: method, credentials: "same-origin", headers: { "X-W-Language": "de" } };
    if (method === "POST") {
      options.headers["Content-Type"] = "application/json";
      options.headers["X-W-CSRF"] = csrf;
      options.body = JSON.stringify(body || {});
    }
    return fetch(path, options).then(function (response) {
      return response.json().then(function (data) {
        data.status = response.status;
        if (response.status === 401) { csrf = ""; show("main", false); show("editor", false); show("login", true); }
        return data;
      });
    });
  }
  function cell(row, text) { var td = document.createElement("td"); td.textContent = text === null || text === undefined ? "" : String(text); row.appendChild(td); return td; }
  function loadState() {
    return api("GET", "/api/state").then(function (data) {
      if (!data.authenticated) { show("login", true); show("main", false); return; }
      csrf = data.csrf; show("login", false); show("main", true);
      var select = $("competition"), previous = select.value;
      select.innerHTML = "";
      data.competitions.forEach(function (c) {
        var option = document.createElement("option");
        option.value = c.id; option.textContent = c.date + " – " + c.name + " [" + c.status + "]";
        select.appendChild(option);
      });
      if (previous) select.value = previous;
      return loadCompetition();
    });
  }
  function loadCompetition() {
    var id = $("competition").value;
    if (!id) { $("participants").innerHTML = ""; $("ranking").innerHTML = ""; return Promise.resolve(); }
    return api("GET", "/api/competition?id=" + encodeURIComponent(id)).then(function (data) {
      if (!data.ok) { say(data.message); return; }
      competition = data.competition;
      var body = $("participants"); body.innerHTML = "";
      competition.participants.forEach(function (p) {
        var row = document.createElement("tr");
        cell(row, p.startNumber); cell(row, p.name); cell(row, p.club); cell(row, p.valueClass);
        cell(row, (p.values || []).join(" / ")); cell(row, p.total);
        var button = document.createElement("button"); button.textContent = "Bearbeiten";
        button.addEventListener("click", function () { openEditor(p); });
        cell(row, "").appendChild(button);
        body.appendChild(row);
      });
      var ranking = $("ranking"); ranking.innerHTML = "";
      (data.ranking || []).forEach(function (r) {
        var row = document.createElement("tr");
        cell(row, r.Place); cell(row, r.StartNumber); cell(row, r.Name); cell(row, r.ValueClass); cell(row, r.Total); cell(row, r.Decision);
        ranking.appendChild(row);
      });
    });
  }
  function openEditor(p) {
    api("POST", "/api/lock", { competitionId: competition.id, participantId: p.id }).then(function (data) {
      if (!data.success) { say(data.message); return; }
      var current = data.participant || p;
      editing = { participant: current, revision: data.recordRevision };
      $("editorTitle").textContent = current.startNumber + " – " + current.name;
      var series = $("series"); series.innerHTML = "";
      var count = Math.max(competition.seriesCount || 0, (current.values || []).length, 1);
      for (var i = 0; i < count; i++) {
        var label = document.createElement("label"); label.textContent = "Serie " + (i + 1) + " ";
        var input = document.createElement("input"); input.type = "number"; input.min = "0"; input.step = "0.1";
        input.value = current.values && current.values[i] !== undefined ? current.values[i] : "";
        label.appendChild(input); series.appendChild(label);
      }
      $("note").value = current.note || "";
      show("editor", true); say(data.message, true);
    });
  }
  function closeEditor() {
    if (!editing) return Promise.resolve();
    var p = editing.participant; editing = null; show("editor", false);
    return api("POST", "/api/unlock", { competitionId: competition.id, participantId: p.id });
  }
  function save() {
    if (!editing) return;
    var p = editing.participant, values = [];
    var inputs = $("series").getElementsByTagName("input");
    for (var i = 0; i < inputs.length; i++) if (inputs[i].value !== "") values.push(Number(inputs[i].value.replace(",", ".")));
    api("POST", "/api/save", {
      CompetitionId: competition.id, ParticipantId: p.id, ExpectedRevision: editing.revision, SeriesValues: values,
      HasTotalCorrection: p.hasCorrection, CorrectedTotal: p.correctedTotal, TotalCorrectionReason: p.correctionReason || "",
      TieDistanceMm: p.tieMm, TieDistanceEntered: p.tieEntered, ManualPriority: p.priority, Note: $("note").value
    }).then(function (data) {
      if (!data.success) { say(data.message); return; }
      say(data.message, true);
      closeEditor().then(loadCompetition);
    });
  }
  document.addEventListener("DOMContentLoaded", function () {
    $("name").value = localStorage.getItem("w1130-name") || "";
    $("loginButton").addEventListener("click", function () {
      localStorage.setItem("w1130-name", $("name").value);
      api("POST", "/api/login", { code: $("code").value, installationId: installationId(), name: $("name").value }).then(function (data) {
        if (!data.success) { say(data.message); return; }
        csrf = data.csrf; say(data.message, true); loadState();
      });
    });
    $("competition").addEventListener("change", function () { closeEditor().then(loadCompetition); });
    $("reload").addEventListener("click", function () { loadState(); });
    $("logout").addEventListener("click", function () { closeEditor().then(function () { return api("POST", "/api/logout", {}); }).then(function (data) { say(data.message, true); csrf = ""; show("main", false); show("login", true); }); });
    $("save").addEventListener("click", save);
    $("cancel").addEventListener("click", function () { closeEditor(); });
    setInterval(function () { if (csrf) api("POST", "/api/heartbeat", {}); }, 5000);
    loadState().catch(function () { show("login", true); });
  });
})();
