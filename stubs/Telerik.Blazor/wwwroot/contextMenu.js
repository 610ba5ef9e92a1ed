// Stand-in for Telerik UI for Blazor: opens a TelerikContextMenu at the pointer on a right-click of an element that matches its Selector.
export function listen(selector, menu) {
    const open = e => {
        // A right-click that the page's own handler took (preventDefault) opens only that handler's menu.
        if (e.defaultPrevented || !(e.target instanceof Element) || !e.target.closest(selector)) return;
        e.preventDefault();
        menu.invokeMethodAsync('ShowAsync', e.clientX, e.clientY);
    };
    // On window, so that it runs after Blazor's handlers on the document.
    window.addEventListener('contextmenu', open);
    return { dispose: () => window.removeEventListener('contextmenu', open) };
}
