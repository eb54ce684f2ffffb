(function (selector, frame) {
    var holder = frame ? document.querySelector(frame) : null;
    var root = frame ? (holder && holder.contentDocument) : document;
    var element = root ? root.querySelector(selector) : null;
    if (!element) return false;
    var fill = ';position:fixed;left:0;top:0;width:100vw;height:100vh;z-index:2147483647;background:#000;';
    if (holder) holder.style.cssText += fill;
    element.style.cssText += fill;
    return true;
})
