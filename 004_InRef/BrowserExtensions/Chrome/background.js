// InRef Browser Bridge: a context-menu entry on images that sends the image to a board open in
// InRef, through the app's browser bridge on IPv4 loopback (GET /v1/boards, POST /v1/images).
const BRIDGE_ENDPOINT = "http://127.0.0.1:32182";
const ROOT_MENU_ID = "inref-send";
const BOARD_MENU_PREFIX = "inref-board:";

async function readToken() {
  const stored = await chrome.storage.local.get("token");
  return typeof stored.token === "string" ? stored.token.trim() : "";
}

function boardIdFromMenuId(menuId) {
  const id = String(menuId);
  return id.startsWith(BOARD_MENU_PREFIX) ? decodeURIComponent(id.slice(BOARD_MENU_PREFIX.length)) : "";
}

async function fetchBoards(token) {
  const response = await fetch(`${BRIDGE_ENDPOINT}/v1/boards`, { headers: { "X-InRef-Bridge-Token": token } });
  if (!response.ok) throw new Error(`InRef answered ${response.status}.`);
  const body = await response.json();
  return Array.isArray(body.boards) ? body.boards : [];
}

// The board list is kept in session storage, so a menu click after the service worker was
// suspended still finds its board.
async function rebuildMenu() {
  await chrome.contextMenus.removeAll();
  chrome.contextMenus.create({ id: ROOT_MENU_ID, title: "Send image to InRef", contexts: ["image"] });
  let boards = [];
  const token = await readToken();
  if (token) {
    try { boards = await fetchBoards(token); } catch { boards = []; }
  }
  await chrome.storage.session.set({ boards });
  for (const board of boards) {
    chrome.contextMenus.create({
      id: BOARD_MENU_PREFIX + encodeURIComponent(board.id),
      parentId: ROOT_MENU_ID,
      title: board.isActive ? `${board.title} (active)` : board.title,
      contexts: ["image"]
    });
  }
}

function fileNameFromUrl(url) {
  try {
    const name = new URL(url).pathname.split("/").filter(Boolean).pop();
    return name || "BrowserImage";
  } catch {
    return "BrowserImage";
  }
}

async function sendImage(boardId, srcUrl, pageUrl) {
  const token = await readToken();
  if (!token) { chrome.runtime.openOptionsPage(); return; }
  const image = await fetch(srcUrl);
  if (!image.ok) throw new Error(`The image could not be downloaded (${image.status}).`);
  const blob = await image.blob();
  const response = await fetch(`${BRIDGE_ENDPOINT}/v1/images`, {
    method: "POST",
    headers: {
      "Content-Type": blob.type || "application/octet-stream",
      "X-InRef-Bridge-Token": token,
      "X-InRef-Board-Id": boardId,
      "X-InRef-File-Name": encodeURIComponent(fileNameFromUrl(srcUrl)),
      "X-InRef-Source-Url": encodeURIComponent(pageUrl || srcUrl)
    },
    body: blob
  });
  if (!response.ok) {
    const body = await response.json().catch(() => ({}));
    throw new Error(body.error || `InRef answered ${response.status}.`);
  }
}

chrome.runtime.onInstalled.addListener(async () => {
  await chrome.storage.local.remove("endpoint");
  await rebuildMenu();
  if (!(await readToken())) chrome.runtime.openOptionsPage();
});

chrome.runtime.onStartup.addListener(async () => {
  await chrome.storage.local.remove("endpoint");
  await rebuildMenu();
});

chrome.storage.onChanged.addListener((changes, area) => {
  if (area === "local" && changes.token) rebuildMenu();
});

chrome.contextMenus.onClicked.addListener(async (info) => {
  if (info.menuItemId === ROOT_MENU_ID) { await rebuildMenu(); return; }
  const boardId = boardIdFromMenuId(info.menuItemId);
  if (!boardId || !info.srcUrl) return;
  try {
    await sendImage(boardId, info.srcUrl, info.pageUrl);
  } catch (error) {
    console.warn("InRef Browser Bridge:", error);
  }
});
