// Stand-in for Telerik UI for Blazor: opens a TelerikContextMenu at the pointer on a right-click of an element that matches its Selector,
// and hides the menu (found by its data-context-menu attribute, however it was shown) on Escape and on a press outside it, which comes
// before the right-click that opens another menu.
export function listen(selector, id, menu) {
    const open = e => {
        // A right-click that the page's own handler took (preventDefault) opens only that handler's menu.
        if (!selector || e.defaultPrevented || !(e.target instanceof Element) || !e.target.closest(selector)) return;
        e.preventDefault();
        menu.invokeMethodAsync('ShowAsync', e.clientX, e.clientY);
    };
    const close = e => {
        const shown = document.querySelector(`[data-context-menu="${id}"]`);
        if (shown && (e.type === 'keydown' ? e.key === 'Escape' : !shown.contains(e.target))) menu.invokeMethodAsync('HideAsync');
    };
    // The right-click on window, so that it runs after Blazor's handlers on the document; the press and the key in the capture phase,
    // so that no handler of the page keeps them from it.
    window.addEventListener('contextmenu', open);
    window.addEventListener('pointerdown', close, true);
    window.addEventListener('keydown', close, true);
    return {
        dispose: () => {
            window.removeEventListener('contextmenu', open);
            window.removeEventListener('pointerdown', close, true);
            window.removeEventListener('keydown', close, true);
        }
    };
}
