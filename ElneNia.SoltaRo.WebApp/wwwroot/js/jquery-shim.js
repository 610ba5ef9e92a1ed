// Stand-in for jQuery: only what the notification templates' inline handlers call:
// $(element).closest(selector).parent().hide().
(function () {
    function Wrap(el) { this.el = el; }
    Wrap.prototype.closest = function (sel) { return new Wrap(this.el ? this.el.closest(sel) : null); };
    Wrap.prototype.parent = function () { return new Wrap(this.el ? this.el.parentElement : null); };
    Wrap.prototype.hide = function () { if (this.el) this.el.style.display = 'none'; return this; };
    window.$ = window.jQuery = window.jQuery || function (el) { return new Wrap(el); };
})();
