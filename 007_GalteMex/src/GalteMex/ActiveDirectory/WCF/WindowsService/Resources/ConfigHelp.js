// Clicking a sample selects its whole text, ready to copy.
window.onload = function () {
  var samples = document.getElementsByTagName("pre");
  for (var i = 0; i < samples.length; i++) {
    samples[i].onclick = function () {
      var range = document.createRange();
      range.selectNodeContents(this);
      var selection = window.getSelection();
      selection.removeAllRanges();
      selection.addRange(range);
    };
  }
};
