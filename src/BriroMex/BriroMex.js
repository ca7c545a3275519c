// Client functions of the BriroMex web part, its tool part (CrossViewToolPart) and its two
// dialogs (CrossViewConfig.aspx and CrossViewQuery.aspx).

// The control whose client ID is that of ctl with its own ID, from, replaced by to.
function wscv_sibling(ctl, from, to) {
    return document.getElementById(ctl.id.substring(0, ctl.id.length - from.length) + to);
}

// Opens url in a dialog window; on OK the dialog hands its result to onok.
function wscv_dialog(url, onok) {
    window.wscv_onok = onok;
    window.open(url, "wscv_dialog", "width=800,height=640,resizable=yes,scrollbars=yes");
}

// The tool part writes tbFields and tbHelperQuery URL-encoded and URL-decodes what they post.
// FieldsConfig URL-decodes F once more after ASP.NET has decoded the query string.
function wscv_selectfieldsclick(rp, btn) {
    var fields = wscv_sibling(btn, "btnSelectFields", "tbFields");
    var f = encodeURIComponent(encodeURIComponent(decodeURIComponent(fields.value)));
    wscv_dialog(rp + "_layouts/BriroMex/CrossViewConfig.aspx?F=" + f, function (result) {
        fields.value = encodeURIComponent(result);
    });
}

// QueryBuilder reads Q as ASP.NET has decoded it.
function wscv_buildqueryclick(rp, btn) {
    var query = wscv_sibling(btn, "btnBuildQuery", "tbQuery");
    var helper = wscv_sibling(btn, "btnBuildQuery", "tbHelperQuery");
    var q = encodeURIComponent(decodeURIComponent(helper.value));
    wscv_dialog(rp + "_layouts/BriroMex/CrossViewQuery.aspx?Q=" + q, function (result) {
        query.value = result.query;
        helper.value = encodeURIComponent(result.helper);
    });
}

// The Group By Field box takes a field name only while "Field" is chosen.
function wscv_groupchange(select) {
    var field = wscv_sibling(select, "cbGroupBy", "tbGroupByField");
    field.disabled = select.value != "Field";
    if (field.disabled)
        field.value = "";
}

// OK in a dialog: the query dialog hands back its query and helper string, the field dialog its
// selected fields as "Text;Value" items joined by "|".
function wscv_ok() {
    var result;
    var query = document.getElementById("QueryBuilder1_tbQuery");
    if (query) {
        result = { query: query.value, helper: document.getElementById("QueryBuilder1_tbQueryHelper").value };
    } else {
        var items = [];
        var list = document.getElementById("FieldsConfig1_cbSelectedFields");
        var inputs = list ? list.getElementsByTagName("input") : [];
        for (var i = 0; i < inputs.length; i++) {
            var label = document.querySelector("label[for='" + inputs[i].id + "']");
            items.push(label.textContent + ";" + inputs[i].value);
        }
        result = items.join("|");
    }
    if (window.opener && window.opener.wscv_onok)
        window.opener.wscv_onok(result);
    window.close();
}

function wscv_cancel() {
    window.close();
}

// Opens an item's form from the grid.
function wscv_showproperties(event, url) {
    window.open(url, "wscv_item", "width=800,height=640,resizable=yes,scrollbars=yes");
}
