// The Files Blick's browser side, imported once per circuit by FilesScript: menus, dialogs,
// scrolling, focus and downloads. Each export is a call some component makes.

/** Dialogs open now, each with the element that had focus before it, most recent last. */
const openDialogs = [];

const menuItems = menu => [...(menu?.querySelectorAll('[role=menuitem]') ?? [])];

/** Puts the open menu under its trigger, or above it when there is no room below, inside the window. */
export function placeMenu(menu) {
  const button = menu?.parentElement?.querySelector('.b3files-menu-button');
  if (!button) return;
  const anchor = button.getBoundingClientRect();
  const fitsBelow = anchor.bottom + menu.offsetHeight <= window.innerHeight;
  const top = fitsBelow ? anchor.bottom : anchor.top - menu.offsetHeight;
  const left = Math.min(anchor.left, window.innerWidth - menu.offsetWidth);
  menu.style.top = `${Math.max(0, top)}px`;
  menu.style.left = `${Math.max(0, left)}px`;
}

/** Those keys, pressed in the menu, move through it instead of scrolling the page. */
export function keepKeysInside(menu, keys) {
  menu?.addEventListener('keydown', event => {
    if (keys.includes(event.key)) event.preventDefault();
  });
}

/** Focuses the item at index; a negative index counts from the end, so -1 is the last. */
export function focusMenuItem(menu, index) {
  const items = menuItems(menu);
  items.at(index < 0 ? index : Math.min(index, items.length - 1))?.focus();
}

/** Moves focus by step among the items, wrapping round at either end. */
export function moveMenuFocus(menu, step) {
  const items = menuItems(menu);
  if (items.length === 0) return;
  const at = items.indexOf(document.activeElement);
  const from = at < 0 ? (step > 0 ? -1 : 0) : at;
  items[(((from + step) % items.length) + items.length) % items.length].focus();
}

/** Remembers who had focus, then gives it to the card's [data-autofocus] element, or the card. */
export function openDialog(card) {
  if (!card) return;
  openDialogs.push({ card, back: document.activeElement });
  (card.querySelector('[data-autofocus]') ?? card).focus();
}

/**
 * Gives focus back to whoever had it before the dialog opened, while that is still in the page.
 * By the time a closed dialog's component is disposed its card may be gone, so a card no longer
 * in the page counts as this one.
 */
export function closeDialog(card) {
  const at = openDialogs.findLastIndex(open => open.card === card || !open.card.isConnected);
  if (at < 0) return;
  const [{ back }] = openDialogs.splice(at, 1);
  if (back?.isConnected) back.focus();
}

/** Scrolls the bin's tile or row for path into view and focuses its button. */
export function scrollToPath(binId, path) {
  const bin = document.getElementById(binId);
  const item = [...(bin?.querySelectorAll('[data-path]') ?? [])].find(element => element.dataset.path === path);
  if (!item) return;
  item.scrollIntoView({ block: 'nearest' });
  item.querySelector('button')?.focus({ preventScroll: true });
}

/** Focuses the element only when focus has fallen back to the page itself. */
export function focusIfLost(id) {
  if (!document.activeElement || document.activeElement === document.body) {
    document.getElementById(id)?.focus();
  }
}

/** Saves the .NET stream's bytes as a file named fileName. */
export async function downloadFromStream(fileName, streamReference) {
  const url = URL.createObjectURL(new Blob([await streamReference.arrayBuffer()]));
  const link = document.createElement('a');
  link.href = url;
  link.download = fileName ?? '';
  document.body.appendChild(link);
  link.click();
  link.remove();
  URL.revokeObjectURL(url);
}
