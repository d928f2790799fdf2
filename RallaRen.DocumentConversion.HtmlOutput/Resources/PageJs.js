// Page script of the HTML output: the viewer functions that the index page calls
// (loadPages on load, next and prev from the toolbar, DeleteInput from the page number box).
var pageIndex = 1;
var pageCount = 0;

function showPage() {
    document.getElementById("pageViewer").src = "page" + pageIndex + ".html";
    document.getElementById("pageNumber").value = pageIndex + " of " + pageCount;
}

function loadPages(count, width, height) {
    var frame = document.getElementById("pageViewer");
    pageCount = count;
    frame.width = width + 20;
    frame.height = height + 20;
    showPage();
}

function next() {
    if (pageIndex < pageCount) {
        pageIndex++;
        showPage();
    }
}

function prev() {
    if (pageIndex > 1) {
        pageIndex--;
        showPage();
    }
}

function DeleteInput() {
    document.getElementById("pageNumber").value = "";
}
