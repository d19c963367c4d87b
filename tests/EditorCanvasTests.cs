/*
 * Opens an editor on a 200 × 100 pattern and checks that the canvas's accessible value reports the
 * image size and tracks the keyboard point.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace WelsaTec.Capture.Tests
{
    public class EditorCanvasTests
    {
        [Fact]
        public void AccessibleValueFollowsTheKeyboardPoint()
        {
            TestSupport.Reset();
            using (Bitmap source = TestSupport.Pattern(200, 100))
            using (EditorForm editor = new EditorForm(source, null))
            {
                editor.Show();
                TestSupport.Pump(500);
                Control canvas = TestSupport.Find<Control>(editor, "Editing canvas");
                // The keyboard point starts at the image centre, X 100, Y 50.
                Assert.Equal("200 × 100; X 100, Y 50", canvas.AccessibilityObject.Value);
                // Three Right presses and one Down move one pixel each, giving X 103, Y 51, so
                // shift+Right must move the remaining 10 to reach X 113.
                TestSupport.Input("key F6 Right Right Right Down shift+Right");
                Assert.Equal("200 × 100; X 113, Y 51", canvas.AccessibilityObject.Value);
                editor.Close();
            }
        }
    }
}
