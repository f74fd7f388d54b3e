/* The term import dialog (TermStoreImportDialog.aspx): Import sends the postback that the delegate
 * control AdditionalHead handles, "load,ItemId,ListId,<5 options>,<store>,<group>", to the page that
 * opened the dialog, or to the dialog's own page when it stands alone. */
$(function () {
    if (typeof term_load_dialog_IDs === "undefined") return;
    var ids = term_load_dialog_IDs;
    $(ids.ts_dialog_import_submitbutton).click(function (e) {
        e.preventDefault();
        var query = function (name) { return (new RegExp("[?&]" + name + "=([^&]*)").exec(location.search) || [])[1]; };
        var option = function (id) { return $(id).is(":checked") ? "true" : "false"; };
        var group = $(ids.termstore_group_dropdown).val();
        if (group === "__createnew__" && $.trim($(ids.termstore_group_name).val())) group = $.trim($(ids.termstore_group_name).val());
        var argument = ["load", query("ItemId"), query("ListId"), option(ids.igncons_checkbox), option(ids.moveTerms), option(ids.deleteObsoleteTerms),
            option(ids.deleteManuallyCreatedTerms), option(ids.deleteObsoleteLabels), $(ids.termstore_dropdown).val(), group].join(",");
        var target = window.opener && !window.opener.closed ? window.opener : window.frameElement ? window.parent : window;
        var form = target.document.forms[0];
        $.each({ __EVENTTARGET: "LoadTermsIntoTriplestore", __EVENTARGUMENT: argument }, function (name, value) {
            var input = form.elements[name] || $("<input type='hidden'/>").attr("name", name).appendTo(form)[0];
            input.value = value;
        });
        form.submit();
        if (target !== window) window.close();
    });
});
