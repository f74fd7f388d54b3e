/* TermStoreSelectDialog.aspx: picks terms of a managed metadata field's term set (below its anchor)
 * into the basket, one only unless the field allows several, and hands back "label|id;..." on OK. */
$(function () {
    var field = function (id) { return $("[id$='" + id + "']"); };
    var basket = field("tss_basket"), store = field("tss_termstoreguid").val();
    var termSet = field("tss_selectedtermset").val(), anchor = field("tss_selectedterm").val();
    var multiple = field("tss_allowMultiple").val() === "True";

    var tree = TERMMANAGER.termTree($("<div/>").insertBefore(basket), store, function (node) {
        var id = node.data.termGuid;
        if (!id || basket.find("option[value='" + id + "']").length) return;
        if (!multiple) basket.empty();
        $("<option/>").val(id).text(node.data.title).appendTo(basket);
    });
    TERMMANAGER.ajax("getTermTreeRootWithoutGroup", { termStoreId: store, termSetId: termSet, termId: anchor }, tree.show);
    TERMMANAGER.searchBox(field("tss_search_label"), function (text) {
        TERMMANAGER.ajax("searchTermTreeWithoutGroup", { termStoreId: store, termSetId: termSet, termId: anchor, substring: text }, tree.found);
    });

    $("<input type='button' value='Remove'/>").insertAfter(basket).click(function () { basket.find("option:selected").remove(); });
    field("tss_dialog_ok_button").click(function (e) {
        e.preventDefault();
        var value = basket.find("option").map(function () { return $(this).text() + "|" + this.value; }).get().join(";");
        if (window.frameElement && window.frameElement.commitPopup) window.frameElement.commitPopup(value);
        else $("<div class='tss_result'/>").text(value).insertAfter(this);
    });
    field("tss_dialog_cancel_button").click(function (e) {
        e.preventDefault();
        if (window.frameElement && window.frameElement.cancelPopUp) window.frameElement.cancelPopUp(); else history.back();
    });
});
