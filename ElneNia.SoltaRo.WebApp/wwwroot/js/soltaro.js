// The functions that the app calls through JS interop.
(function () {
    var distributionViews = {};
    var cronInstances = {};
    var burstSetInstance = null;
    var jobTabsInstance = null;

    // Posts JSON to a URL from the browser and returns the response text.
    window.postUrlData = async function (url, data) {
        var response = await fetch(url, {
            method: 'POST',
            headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify(data)
        });
        return await response.text();
    };

    // Reads a URL from the browser and returns the response text.
    window.getUrlData = async function (url) {
        return await (await fetch(url)).text();
    };

    // Message template editors: the editor's DotNet object loads and saves its template.
    window.setDistributionViewDotNetInstance = function (dotNetRef, editorId) {
        distributionViews[editorId] = dotNetRef;
        return null;
    };
    window.removeDistributionViewDotNetInstance = function (editorId) {
        delete distributionViews[editorId];
    };
    window.invokeDistributionView = function (editorId, method) {
        var ref = distributionViews[editorId];
        return ref ? ref.invokeMethodAsync(method) : null;
    };

    // Pill editors (PillEditor): editable HTML whose edits go to the DotNet object's OnEditorInput.
    // A variable of the Variables box is dragged in as its pill; a click on a pill opens it in the
    // side bar (the VariablesView registered under the editor's data-distributionview key), and the
    // saved variable replaces the pill.
    var editingPill = null;
    function pillFromMap(map) {
        var span = document.createElement('span');
        span.className = 'variable';
        Object.keys(map).forEach(function (k) { span.setAttribute('data-rw_' + k, map[k]); });
        span.setAttribute('contenteditable', 'false');
        span.setAttribute('draggable', 'true');
        span.textContent = map.description || map.variabletype || '';
        return span;
    }
    window.initPillEditor = function (id, dotNetRef) {
        var el = document.getElementById(id);
        if (!el) return;
        var notify = function () { dotNetRef.invokeMethodAsync('OnEditorInput', el.innerHTML); };
        el.pillNotify = notify;
        el.addEventListener('input', notify);
        el.addEventListener('dragover', function (e) { e.preventDefault(); });
        el.addEventListener('drop', function (e) {
            var html = e.dataTransfer.getData('text/html-pill');
            if (!html) return;
            e.preventDefault();
            el.focus();
            document.execCommand('insertHTML', false, html);
            notify();
        });
        el.addEventListener('click', function (e) {
            var pill = e.target.closest('span.variable');
            var view = distributionViews[el.getAttribute('data-distributionview')];
            if (!pill || !view) return;
            var map = {};
            Array.prototype.forEach.call(pill.attributes, function (a) {
                if (a.name.indexOf('data-rw_') === 0) map[a.name.substring(8)] = a.value;
            });
            editingPill = { pill: pill, editor: el };
            view.invokeMethodAsync('InvokeEditVariable', JSON.stringify(map));
        });
    };
    document.addEventListener('dragstart', function (e) {
        var t = e.target.closest ? e.target.closest('.variable-template') : null;
        if (t) e.dataTransfer.setData('text/html-pill', t.getAttribute('data-defaulthtml'));
    });
    document.addEventListener('soltaro-sidebar-save', function (e) {
        if (!editingPill) return;
        var pill = pillFromMap(JSON.parse(e.detail));
        editingPill.pill.replaceWith(pill);
        if (editingPill.editor.pillNotify) editingPill.editor.pillNotify();
        editingPill = null;
    });

    window.setAppBodyDotNetInstance = function (dotNetRef) {
        window.appBodyDotNetInstance = dotNetRef;
    };

    window.setJobTabsViewDotNetInstance = function (dotNetRef) {
        jobTabsInstance = dotNetRef;
        return null;
    };

    window.setBurstSetInstance = function (dotNetRef) {
        burstSetInstance = dotNetRef;
        return null;
    };

    // Variables editor: hands the saved variable back to the page.
    window.onSidebarSave = function (json) {
        document.dispatchEvent(new CustomEvent('soltaro-sidebar-save', { detail: json }));
        return null;
    };

    // Cron editor: a plain text input under the element with the given id; changes are sent to
    // the DotNet object's InvokeSetCron.
    window.setCronDotNetInstance = function (cronId, dotNetRef) {
        cronInstances[cronId] = dotNetRef;
        return null;
    };
    window.renderCronComponent = function (cronId, cron) {
        var host = document.getElementById(cronId);
        if (!host) return;
        host.innerHTML = '';
        var input = document.createElement('input');
        input.className = 'k-textbox cron-input';
        input.value = cron || '';
        input.addEventListener('change', function () {
            var ref = cronInstances[cronId];
            if (ref) ref.invokeMethodAsync('InvokeSetCron', input.value);
        });
        host.appendChild(input);
    };

    // Clicks an element (the job tree's hidden file picker for Import...).
    window.clickElement = function (element) {
        element.click();
    };

    window.setTextBoxFocus = function (id) {
        var el = document.getElementById(id);
        if (!el) return;
        var input = el.tagName === 'INPUT' ? el : el.querySelector('input,textarea');
        (input || el).focus();
    };

    window.scrollToItem = function (selector) {
        var el = document.querySelector(selector);
        if (el) el.scrollIntoView({ block: 'nearest' });
    };

    // Path of the last visible node of the navigation tree (data-path attribute).
    window.getLastVisibleNavTreeElement = function () {
        var nodes = document.querySelectorAll('[data-path]');
        var last = null;
        nodes.forEach(function (n) {
            var r = n.getBoundingClientRect();
            if (r.height > 0 && r.top < window.innerHeight) last = n;
        });
        return last ? last.getAttribute('data-path') : null;
    };

    // Shows an image streamed from .NET in the element with the given id.
    window.setImage = async function (id, streamRef) {
        var buffer = await streamRef.arrayBuffer();
        var url = URL.createObjectURL(new Blob([buffer]));
        var el = document.getElementById(id);
        if (el) el.src = url;
    };

    window.removeOverlayClick = function () {
        document.querySelectorAll('.k-overlay').forEach(function (o) { o.onclick = null; });
    };

    // FileExporter.Save: the file's bytes come as base64 and leave as a download named fileName.
    window.saveAsFile = function (fileName, base64, mimeType) {
        var link = document.createElement('a');
        link.download = fileName;
        link.href = 'data:' + (mimeType || 'application/octet-stream') + ';base64,' + base64;
        document.body.appendChild(link);
        link.click();
        document.body.removeChild(link);
    };
})();
