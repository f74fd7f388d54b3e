/* Stand-in for jquery.dynatree (not dynatree; jquery.dynatree is not served by npm): a small tree
 * with only what the project's own scripts call. Node data as TermManagerAjax sends it: title, key,
 * isFolder, isLazy, expand, activate, children, and any other fields, kept in node.data.
 *   $(el).dynatree({ children: [...], onLazyRead: function (node) {...}, onActivate: function (node) {...} })
 *   $(el).dynatree("getTree") -> tree: getRoot(), getActiveNode(), visit(fn)
 *   $.ui.dynatree.getNode(element) -> the node an element of the tree belongs to
 *   node: data, addChild(dataOrArray), removeChildren(), expand(flag), activate(),
 *         setLazyNodeStatus(DTNodeStatus_Ok | DTNodeStatus_Error), visit(fn)
 */
(function ($) {
    window.DTNodeStatus_Error = -1;
    window.DTNodeStatus_Ok = 0;

    function Node(tree, data) {
        var node = this;
        this.tree = tree;
        this.data = data;
        this.childList = [];
        this.li = $("<li/>").data("dtnode", this);
        this.span = $("<span class='dynatree-node'/>").appendTo(this.li);
        this.expander = $("<span class='dynatree-expander'/>").appendTo(this.span)
            .click(function () { node.expand(!node.expanded); });
        this.title = $("<a href='#' class='dynatree-title'/>").text(data.title || "").appendTo(this.span)
            .click(function (e) { e.preventDefault(); node.activate(); });
        this.ul = $("<ul/>").appendTo(this.li);
        this.loaded = !data.isLazy;
        this.expanded = false;
        this.addChild(data.children || []);
        if (data.expand) this.expand(true);
        this.render();
    }

    Node.prototype.addChild = function (data) {
        var list = $.isArray(data) ? data : [data], last = null;
        for (var i = 0; i < list.length; i++) {
            last = new Node(this.tree, list[i]);
            last.parent = this;
            this.childList.push(last);
            this.ul.append(last.li);
        }
        if (list.length) this.loaded = true;
        this.render();
        return last;
    };
    Node.prototype.removeChildren = function () {
        this.childList = [];
        this.ul.empty();
        this.render();
    };
    Node.prototype.expand = function (flag) {
        this.expanded = flag !== false;
        if (this.expanded && !this.loaded && !this.loading && this.tree.options.onLazyRead) {
            this.loading = true;
            this.span.addClass("dynatree-loading");
            this.tree.options.onLazyRead(this);
        }
        this.render();
    };
    Node.prototype.setLazyNodeStatus = function (status) {
        this.loading = false;
        this.loaded = status === DTNodeStatus_Ok;
        this.span.removeClass("dynatree-loading").toggleClass("dynatree-error", status !== DTNodeStatus_Ok);
        this.render();
    };
    Node.prototype.activate = function (quiet) {
        var active = this.tree.activeNode;
        if (active) active.span.removeClass("dynatree-active");
        this.tree.activeNode = this;
        this.span.addClass("dynatree-active");
        if (this.tree.options.onActivate && quiet !== true) this.tree.options.onActivate(this);
    };
    Node.prototype.visit = function (fn) {
        for (var i = 0; i < this.childList.length; i++) {
            fn(this.childList[i]);
            this.childList[i].visit(fn);
        }
    };
    Node.prototype.render = function () {
        var more = this.childList.length > 0 || !this.loaded;
        this.expander.text(more ? (this.expanded ? "\u25BE " : "\u25B8 ") : "\u00A0\u00A0 ");
        this.span.toggleClass("dynatree-folder", !!this.data.isFolder);
        this.ul.toggle(this.expanded);
    };

    function Tree(element, options) {
        this.options = options;
        this.root = new Node(this, { title: "", children: options.children || [] });
        this.root.expanded = true;
        $(element).empty().append(this.root.ul.addClass("dynatree-container").show());
        // nodes sent with activate: true start active, without an onActivate call
        this.visit(function (node) { if (node.data.activate) node.activate(true); });
    }
    Tree.prototype.getRoot = function () { return this.root; };
    Tree.prototype.getActiveNode = function () { return this.activeNode || null; };
    Tree.prototype.visit = function (fn) { this.root.visit(fn); };

    $.ui = $.ui || {};
    $.ui.dynatree = { getNode: function (element) { return $(element).closest("li").data("dtnode") || null; } };

    $.fn.dynatree = function (options) {
        if (options === "getTree") return this.data("dynatree");
        return this.each(function () { $(this).data("dynatree", new Tree(this, options || {})); });
    };
})(jQuery);
