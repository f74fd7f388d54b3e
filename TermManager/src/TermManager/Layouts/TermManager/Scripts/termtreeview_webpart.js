/* The term trees: one for each TermTreeView web part on the page (its settings come in hidden
 * fields), drawn with jquery.dynatree from the page methods of TermManagerAjax.aspx; the term picker
 * dialogs draw theirs with TERMMANAGER.termTree too. */
var TERMMANAGER = TERMMANAGER || {};
TERMMANAGER.lang = TERMMANAGER.lang || {};
TERMMANAGER.emptyGuid = "00000000-0000-0000-0000-000000000000";

/* Calls a page method; done gets the parsed answer, fail (or an alert) the error message. */
TERMMANAGER.ajax = function (method, args, done, fail) {
    fail = fail || function (message) { alert(message); };
    $.ajax({
        type: "POST", url: "/_layouts/15/TermManager/TermManagerAjax.aspx/" + method, data: JSON.stringify(args),
        contentType: "application/json; charset=utf-8", dataType: "json",
        success: function (answer) {
            var result = JSON.parse(answer.d);
            if (result && result.status === "error") fail(result.message); else done(result);
        },
        error: function (xhr) { fail(xhr.statusText); }
    });
};

/* A tree of the store's items in container; show(answer) draws a page method's tree, terms load
 * lazily; found(answer) draws a search's tree with every branch open. */
TERMMANAGER.termTree = function (container, termStoreId, onActivate) {
    var div = $("<div class='grasp_term_tree'/>").appendTo(container);
    var lazyRead = function (node) {
        var d = node.data;
        TERMMANAGER.ajax("getTermTreeChildren", {
            termStoreId: termStoreId,
            termSetId: d.termGuid ? TERMMANAGER.emptyGuid : d.termSetGuid,
            termId: d.termGuid || TERMMANAGER.emptyGuid
        }, function (answer) {
            node.addChild(answer.children);
            node.setLazyNodeStatus(DTNodeStatus_Ok);
        }, function () { node.setLazyNodeStatus(DTNodeStatus_Error); });
    };
    var show = function (answer) {
        div.dynatree({ children: answer.children || [], onLazyRead: lazyRead, onActivate: onActivate });
        if (TERMMANAGER.termTooltips) TERMMANAGER.termTooltips(div, termStoreId);
    };
    return {
        show: show,
        found: function (answer) {
            show(answer);
            div.dynatree("getTree").visit(function (node) { if (node.childList.length) node.expand(true); });
        }
    };
};

/* A search box after label: Enter calls search(text). */
TERMMANAGER.searchBox = function (label, search) {
    $("<input type='text' class='grasp_term_tree_search'/>").insertAfter(label).keydown(function (e) {
        if (e.keyCode !== 13) return;
        e.preventDefault();
        search($(this).val());
    });
};

$(function () {
    $("input[id$='grasp_term_tree_termstore']").each(function () {
        var prefix = this.id.substring(0, this.id.length - "termstore".length);
        var field = function (name) { return $("#" + prefix + name); };
        var store = field("termstore").val(), group = field("group").val(), termSet = field("termset").val();
        var term = field("view_guid").val() || field("term").val();
        var holder = $("<div/>").insertAfter(field("view_treejson"));
        if ($.trim(field("css").val())) holder.css(JSON.parse(field("css").val()));

        var tree = TERMMANAGER.termTree(holder, store, function (node) {
            if (!node.data.termGuid) return;
            field("view_guid").val(node.data.termGuid);
            if (field("dopostback").val() === "true") field("view_guid").closest("form").submit();
        });
        if (field("search_mode").val() === "true") {
            TERMMANAGER.searchBox($("[id$='grasp_term_tree_searchterm_label']", holder.parent()), function (text) {
                TERMMANAGER.ajax("searchTermTree", { termStoreId: store, groupId: group, termSetId: termSet, term: "", substring: text }, tree.found);
            });
        }
        if (/^[0-9a-f]{8}-([0-9a-f]{4}-){3}[0-9a-f]{12}$/i.test(term)) {
            TERMMANAGER.ajax("expandTermByPath", { termStoreId: store, termSetId: termSet, termId: term, expandRootTerms: "true", showTermset: "true", showGroup: "true" }, tree.show);
        } else {
            TERMMANAGER.ajax("getTermTreeRoot", { termStoreId: store, groupId: group, termSetId: termSet, term: term }, tree.show);
        }
    });
});
