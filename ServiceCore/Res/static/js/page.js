// The service's page: login, plugins, readers and flow blocks with their settings, commands and
// logs, links and the main log, all through the generated js/api.js.
$(function () {
    var links = [], edited = null;

    function show(loggedIn) {
        $('#login').toggleClass('hidden', loggedIn);
        $('#app').toggleClass('hidden', !loggedIn);
    }
    api.onUnauth = function () { show(false); };

    function kvRows(table, pairs) {
        table.empty();
        $.each(pairs, function (i, kv) { addRow(table, kv.Key, kv.Value); });
    }
    function addRow(table, k, v) {
        table.append($('<tr>').append($('<td>').append($('<input class="k">').val(k)),
            $('<td>').append($('<input class="v">').val(v))));
    }
    function kvLists(table) {
        var res = { keys: [], values: [] };
        table.find('tr').each(function () {
            var k = $(this).find('.k').val();
            if (k) { res.keys.push(k); res.values.push($(this).find('.v').val()); }
        });
        return res;
    }
    function buttons(id, isReader) {
        var td = $('<td>');
        $.each(['Edit', 'Enable', 'Disable', 'Remove'], function (i, name) {
            td.append($('<button>').text(name).click(function () { act(name, id, isReader); }));
        });
        return td;
    }
    function act(name, id, isReader) {
        if (name === 'Edit') return edit(id, isReader);
        api[name + (isReader ? 'Reader' : 'Block')](id);
        if (edited && edited.id === id && name === 'Remove') $('#editor').addClass('hidden');
        refresh();
    }
    function options(select, names) {
        select.empty();
        $.each(names, function (i, n) { select.append($('<option>').text(n)); });
    }

    function refresh() {
        var rplugins = api.GetReaderPlugins();
        if (!$.isArray(rplugins)) return;
        show(true);
        var bplugins = api.GetFlowBlockPlugins();
        $('#readerplugins').text(rplugins.join(', '));
        $('#blockplugins').text(bplugins.join(', '));
        options($('#newreaderplugin'), rplugins);
        options($('#newblockplugin'), bplugins);

        var readers = api.GetReadersState(), readerIds = {};
        $('#readers').empty().append('<tr><th>BlockId</th><th>Name</th><th>Alive</th><th></th></tr>');
        $.each(readers, function (i, r) {
            readerIds[r.BlockId] = true;
            $('#readers').append($('<tr>').append($('<td>').text(r.BlockId), $('<td>').text(r.Name),
                $('<td>').text(r.Alive ? 'yes' : 'no'), buttons(r.BlockId, true)));
        });
        $('#blocks').empty().append('<tr><th>BlockId</th><th>Plugin</th><th>Name</th><th>Enabled</th><th></th></tr>');
        $.each(api.GetFlowBlockIDs(), function (i, id) {
            if (readerIds[id]) return;
            var cfg = api.dictFromCs(api.GetBlockConfig(id));
            $('#blocks').append($('<tr>').append($('<td>').text(id), $('<td>').text(cfg.PluginName),
                $('<td>').text(cfg.Name || ''), $('<td>').text(String(cfg.IsEnabled).toLowerCase() === 'false' ? 'no' : 'yes'), buttons(id, false)));
        });
        links = api.GetFlowBlocksLinks();
        showLinks();
        $('#mainlog').text(api.GetMainLog().join('\n'));
    }

    function showLinks() {
        $('#links').empty().append('<tr><th>from block</th><th>out</th><th>to block</th><th>in</th><th></th></tr>');
        $.each(links, function (i, l) {
            $('#links').append($('<tr>').append($('<td>').text(l.from.block), $('<td>').text(l.from.out),
                $('<td>').text(l.to.block), $('<td>').text(l.to['in']),
                $('<td>').append($('<button>').text('Remove').click(function () { links.splice(i, 1); showLinks(); }))));
        });
    }

    function edit(id, isReader) {
        edited = { id: id, isReader: isReader };
        var cfg = isReader ? api.GetReaderConfig(id) : api.GetBlockConfig(id);
        var name = api.dictFromCs(cfg).PluginName;
        $('#edittitle').text((isReader ? 'Reader ' : 'Block ') + id + ' (' + name + ')');
        $('#plugininfo').html(plugins[name] ? plugins[name].main : '');
        kvRows($('#settings'), cfg);
        $('#args').empty(); $('#procresult').text(''); $('#blocklog').text('');
        $('#readlog').toggle(isReader);
        $('#editor').removeClass('hidden');
    }

    $('#login').submit(function (e) {
        e.preventDefault();
        if (api.Login($('#user').val(), $('#pass').val()) === true) { $('#loginmsg').text(''); refresh(); }
        else $('#loginmsg').text('Wrong login or password');
    });
    $('#logout').click(function () { api.Logout(); show(false); });
    $('#refresh').click(refresh);
    $('#addreader').click(function () {
        api.AddReader(+$('#newreaderid').val(), ['PluginName'], [$('#newreaderplugin').val()]);
        refresh();
    });
    $('#addblock').click(function () {
        api.AddFlowBlock(+$('#newblockid').val(), ['PluginName'], [$('#newblockplugin').val()]);
        refresh();
    });
    $('#addsetting').click(function () { addRow($('#settings'), '', ''); });
    $('#addarg').click(function () { addRow($('#args'), '', ''); });
    $('#savesettings').click(function () {
        var kv = kvLists($('#settings'));
        (edited.isReader ? api.UpdateReaderConfig : api.UpdateFlowBlockConfig)(edited.id, kv.keys, kv.values);
        refresh();
    });
    $('#runproc').click(function () {
        var kv = kvLists($('#args'));
        var res = (edited.isReader ? api.ReaderExecProc : api.BlockExecProc)(edited.id, $('#procname').val(), kv.keys, kv.values);
        $('#procresult').text(JSON.stringify(res));
    });
    $('#readlog').click(function () { $('#blocklog').text(api.GetReaderLog(edited.id).join('\n')); });
    $('#addlink').click(function () {
        links.push({ from: { block: +$('#lfrom').val(), out: +$('#lout').val() }, to: { block: +$('#lto').val(), 'in': +$('#lin').val() } });
        showLinks();
    });
    $('#savelinks').click(function () { api.SaveFlowLinks(links); refresh(); });

    refresh();
});
