/*
 * Draws a spinning arc with a changing status phrase beside it inside a fixed 220×24 transparent
 * control. StartAnimation creates a UITimer that ticks every 0.04 s. Each tick advances a frame
 * counter that sets the arc angle, counts down to swapping in a different random phrase, and
 * invalidates the control so OnPaint redraws. StopAnimation stops and disposes the timer, and
 * OnPaint draws nothing while the indicator is not animating. Colours are read from the shared
 * theme manager on every paint. Dispose stops the timer and detaches the paint handler.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using GH_Plugin.InlineChat.Utils;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Animated loading indicator with spinning circle and rotating fun words.
    /// Uses Eto.Forms Drawable with UITimer for cross-platform animation.
    /// </summary>
    public class LoadingIndicator : Drawable
    {
        // Animation timer
        private UITimer _timer;
        /// <summary>
        /// Tick counter since the last StartAnimation; it keeps growing, and only its product with
        /// the rotation speed, taken modulo 360, is used for drawing.
        /// </summary>
        private int _frame;
        private bool _isAnimating;

        // Fun words rotation
        private int _currentWordIndex;
        /// <summary>
        /// Ticks left before the next phrase swap; it is reset to FRAMES_PER_WORD on start and
        /// after each swap.
        /// </summary>
        private int _framesUntilWordChange;
        /// <summary>
        /// One generator shared by every indicator instance, used both for the starting phrase and
        /// for each swap.
        /// </summary>
        private static readonly System.Random _random = new System.Random();

        // Fun words list - Rhino3D, Grasshopper, general coding, robots, and random funny ones
        private static readonly string[] FunWords = {
            // Rhino3D & Grasshopper
            "Dreaming in NURBS...",
            "Whispering to the solver...",
            "Channeling the Rhino...",
            "Asking the grasshopper...",
            "Riding the data tree...",
            "Wandering the canvas...",
            "Admiring your wires...",
            "Counting control points...",
            "Contemplating meshes...",
            "Surfing the brep...",
            "Befriending a kangaroo...",
            "Studying your graph...",
            "Reading the spaghetti...",
            "Petting the ladybug...",
            "Decoding your logic...",
            "Meditating on geometry...",
            "Gazing at the viewport...",
            "Inspecting the normals...",
            "Tracing the isocurves...",
            "Consulting the octree...",
            "Poking the mesh rabbit...",
            "Navigating the branches...",
            "Following the wires...",
            "Chatting with Galapagos...",
            "Lost in the data tree...",
            "Sketching in 4D...",
            "Unboxing parameters...",
            
            // Generic coding & robot
            "Thinking hard...",
            "Cogitating...",
            "Pondering deeply...",
            "Crunching numbers...",
            "Consulting the oracle...",
            "Wrangling thoughts...",
            "Untangling ideas...",
            "Polishing pixels...",
            "Calibrating flux...",
            "Reticulating splines...",
            "Synthesizing results...",
            "Compiling wisdom...",
            "Brainstorming...",
            "Defragmenting ideas...",
            "Shuffling bits...",
            "Herding electrons...",
            "Distilling insights...",
            "Assembling answer...",
            "Almost there...",
            "Rummaging through data...",
            "Feeding the algorithm...",
            "Warming up neurons...",
            "Connecting the dots...",
            "Mining for answers...",
            "Tuning the frequencies...",
            "Juggling vectors...",
            "Deciphering intent...",
            "Orchestrating logic...",
            "Sifting through tokens...",
            "Conjuring a response..."
        };

        // Animation constants
        private const double TIMER_INTERVAL = 0.04; // ~25fps
        /// <summary>
        /// At 0.04 s per tick, 50 ticks gives 2 seconds per phrase.
        /// </summary>
        private const int FRAMES_PER_WORD = 50; // Change word every ~2 seconds
        private const float SPINNER_SIZE = 16f;
        private const float SPINNER_STROKE = 2f;
        /// <summary>
        /// The arc covers 270 of 360 degrees, and the 90-degree gap is what makes the rotation
        /// visible.
        /// </summary>
        private const float ARC_SWEEP = 270f;
        /// <summary>
        /// At 25 ticks per second this is 200 degrees per second, so a full turn takes 45 ticks
        /// (1.8 s).
        /// </summary>
        private const float ROTATION_SPEED = 8f; // Degrees per frame

        // Layout
        private const float TEXT_LEFT_MARGIN = 8f;
        private const float CONTROL_HEIGHT = 24f;
        private const float CONTROL_WIDTH = 220f;

        /// <summary>
        /// Creates a new LoadingIndicator.
        /// </summary>
        public LoadingIndicator()
        {
            // The control has a fixed size, and OnPaint's vertical centring assumes the 24-px
            // height.
            Size = new Size((int)CONTROL_WIDTH, (int)CONTROL_HEIGHT);
            BackgroundColor = Colors.Transparent;

            Paint += OnPaint;
        }

        /// <summary>
        /// Starts the animation.
        /// </summary>
        public void StartAnimation()
        {
            // Returning early keeps a second call from creating another timer, which would add a
            // second tick handler and orphan the first timer.
            if (_isAnimating) return;
            _isAnimating = true;
            _frame = 0;
            // Each run opens on a random phrase rather than the first entry.
            _currentWordIndex = _random.Next(FunWords.Length);
            _framesUntilWordChange = FRAMES_PER_WORD;

            _timer = new UITimer { Interval = TIMER_INTERVAL };
            _timer.Elapsed += (s, e) =>
            {
                _frame++;
                _framesUntilWordChange--;

                // Pick a new random word when timer reaches zero
                if (_framesUntilWordChange <= 0)
                {
                    // Rerolls until the index differs from the current one so the phrase visibly
                    // changes; the length check stops the loop from never ending when there is
                    // only one phrase.
                    int newIndex;
                    do
                    {
                        newIndex = _random.Next(FunWords.Length);
                    } while (newIndex == _currentWordIndex && FunWords.Length > 1);
                    _currentWordIndex = newIndex;
                    _framesUntilWordChange = FRAMES_PER_WORD;
                }
                
                // Invalidate schedules a repaint, and OnPaint then picks up the new frame and
                // phrase.
                Invalidate();
            };
            _timer.Start();
        }

        /// <summary>
        /// Stops the animation.
        /// </summary>
        public void StopAnimation()
        {
            // Clearing the flag first means any repaint that is still pending draws nothing.
            _isAnimating = false;
            _timer?.Stop();
            _timer?.Dispose();
            // Clearing the reference lets a later StartAnimation build a fresh timer, and with the
            // null-conditional calls StopAnimation can be called again without error.
            _timer = null;
        }

        private void OnPaint(object sender, PaintEventArgs e)
        {
            // Before StartAnimation and after StopAnimation the control paints nothing and stays
            // transparent.
            if (!_isAnimating) return;

            var g = e.Graphics;
            g.AntiAlias = true;

            var theme = ChatThemeManager.Instance.Colors;

            // Colors
            var spinnerColor = theme.AccentPrimary;
            var textColor = theme.LoadingDotColor;

            // Spinner position
            float spinnerX = 2f;
            float spinnerY = 4f;

            // Angle calculation (rotating)
            float angle = (_frame * ROTATION_SPEED) % 360;

            // Draw spinner arc
            using (var pen = new Pen(spinnerColor, SPINNER_STROKE))
            {
                g.DrawArc(pen,
                    spinnerX, spinnerY,
                    SPINNER_SIZE, SPINNER_SIZE,
                    angle, ARC_SWEEP);
            }

            // Draw fun word text
            string word = FunWords[_currentWordIndex];
            // The text starts 2 + 16 + 8 = 26 px from the left edge, just past the spinner.
            float textX = spinnerX + SPINNER_SIZE + TEXT_LEFT_MARGIN;

            using (var font = new Font(SystemFont.Default, 10f))
            {
                var textSize = g.MeasureString(font, word);
                // Centres the text vertically in the 24-px control; a measured height of 14 gives
                // textY = 5.
                float textY = (CONTROL_HEIGHT - textSize.Height) / 2;

                g.DrawText(font, textColor, textX, textY, word);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing stops and releases the timer, so a disposed indicator no longer ticks
                // or invalidates.
                StopAnimation();
                Paint -= OnPaint;
            }
            base.Dispose(disposing);
        }
    }
}
