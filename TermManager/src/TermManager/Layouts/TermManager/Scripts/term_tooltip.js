/* A tooltip (qTip2) on the terms of a tree: term set, group, description, parents and synonyms from
 * the page method getTermTooltip. */
var TERMMANAGER = TERMMANAGER || {};
TERMMANAGER.termTooltips = function (tree, termStoreId) {
    tree.on("mouseenter", ".dynatree-title", function () {
        var node = $.ui.dynatree.getNode(this);
        if (!node || !node.data.termGuid || $(this).data("qtip")) return;
        var lang = function (key, text) { return TERMMANAGER.lang && TERMMANAGER.lang[key] || text; };
        $(this).qtip({
            content: {
                text: function (event, api) {
                    TERMMANAGER.ajax("getTermTooltip", { termStoreName: termStoreId, termId: node.data.termGuid }, function (d) {
                        var row = function (label, value) { return "<b>" + label + ":</b> " + $("<span/>").text(value || "").html() + "<br/>"; };
                        api.set("content.text", row(lang("grasp_term_treeview_webpart_termset", "Term set"), d.termSet)
                            + row(lang("grasp_term_treeview_webpart_group", "Group"), d.group)
                            + row(lang("grasp_mt_description", "Description"), d.description)
                            + row(lang("grasp_tps_parent_terms", "Parent terms"), (d.parents || []).join(", "))
                            + row(lang("grasp_mt_synonyms", "Synonyms"), (d.synonyms || []).join(", ")));
                    });
                    return "...";
                }
            },
            show: { ready: true }
        });
    });
};
