// Browser helpers that Index and SekkeishoView import as "./helpers.js".

// Clicks the file input inside the hidden element around the InputFile.
export function invokeInput(element) {
    element.querySelector("input[type=file]").click();
}

// Saves href under fileName through the hidden anchor.
export function invokeAnchor(anchor, href, fileName) {
    anchor.href = href;
    anchor.download = fileName;
    anchor.click();
}

// Opens the contenteditable cell with its text selected. Enter commits and Escape cancels;
// Shift+Enter enters a line break, and Enter that confirms an IME conversion is left alone.
export function editCell(dotNetRef, element) {
    element.focus();
    const range = document.createRange();
    range.selectNodeContents(element);
    const selection = window.getSelection();
    selection.removeAllRanges();
    selection.addRange(range);
    element.onkeydown = e => {
        if (e.key === "Enter" && !e.shiftKey && !e.isComposing) {
            e.preventDefault();
            dotNetRef.invokeMethodAsync("EditCellCommit", element.innerText);
        } else if (e.key === "Escape") {
            e.preventDefault();
            dotNetRef.invokeMethodAsync("EditCellCancel");
        }
    };
}

export function getInnerText(element) {
    return element.innerText;
}
