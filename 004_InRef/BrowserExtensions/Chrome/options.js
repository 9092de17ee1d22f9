// Options page: stores the pairing token and checks it against InRef's bridge on IPv4 loopback.
const BRIDGE_ENDPOINT = "http://127.0.0.1:32182";
const tokenInput = document.getElementById("token");
const statusText = document.getElementById("status");

async function load() {
  await chrome.storage.local.remove("endpoint");
  const stored = await chrome.storage.local.get("token");
  tokenInput.value = typeof stored.token === "string" ? stored.token : "";
}

async function saveAndTest() {
  const token = tokenInput.value.trim();
  await chrome.storage.local.set({ token });
  try {
    const response = await fetch(`${BRIDGE_ENDPOINT}/v1/boards`, { headers: { "X-InRef-Bridge-Token": token } });
    if (response.status === 401) { statusText.textContent = "InRef did not accept this token."; return; }
    if (!response.ok) { statusText.textContent = `InRef answered ${response.status}.`; return; }
    const body = await response.json();
    const count = Array.isArray(body.boards) ? body.boards.length : 0;
    statusText.textContent = `Connected: ${count} open board(s).`;
  } catch {
    statusText.textContent = "InRef is not running, or its browser bridge is off.";
  }
}

document.getElementById("save").addEventListener("click", saveAndTest);
load();
