/* TermStoreParentOrChildSelectDialog.aspx: terms picked in the store's tree go into the basket, a
 * basket entry is removed with the Remove button, and OK saves the basket as the term's parents,
 * children or related terms (editType). */
$(function () {
    var field = function (id) { return $("[id$='" + id + "']"); };
    var query = function (name) { return (new RegExp("[?&]" + name + "=([^&]*)").exec(location.search) || [])[1]; };
    var basket = field("tss_basket"), store = field("tss_termstoreguid").val(), termId = field("tss_selectedterm").val();
    var update = { parents: "updateParentTerms", children: "updateChildTerms", related: "updateRelatedTerms" }[query("editType")];

    var tree = TERMMANAGER.termTree($("<div/>").insertBefore(basket), store, function (node) {
        var id = node.data.termGuid;
        if (id && id !== termId && !basket.find("option[value='" + id + "']").length)
            $("<option/>").val(id).text(node.data.title).appendTo(basket);
    });
    TERMMANAGER.ajax("getTermTreeRoot", { termStoreId: store, groupId: TERMMANAGER.emptyGuid, termSetId: TERMMANAGER.emptyGuid, term: "" }, tree.show);

    $("<input type='button' value='Remove'/>").insertAfter(basket).click(function () { basket.find("option:selected").remove(); });
    field("tss_dialog_ok_button").click(function (e) {
        e.preventDefault();
        var ids = basket.find("option").map(function () { return this.value; }).get().join(";");
        var args = { termStoreId: store, termId: termId };
        args[{ updateParentTerms: "parentGuidAsList", updateChildTerms: "childGuidAsList", updateRelatedTerms: "relatedGuidAsList" }[update]] = ids;
        TERMMANAGER.ajax(update, args, function () {
            if (window.frameElement && window.frameElement.commitPopup) window.frameElement.commitPopup(ids);
            else location.reload();
        });
    });
    field("tss_dialog_cancel_button").click(function (e) {
        e.preventDefault();
        if (window.frameElement && window.frameElement.cancelPopUp) window.frameElement.cancelPopUp(); else history.back();
    });
});
