/*
 * Cycles the Image through the frames of a GIF resource, which are decoded once when the control
 * is built. It moves on one frame every 100 ms on the UI dispatcher. The timer runs only while the
 * control is visible, so a hidden control does no work on each tick. After the last frame, the
 * index wraps back to the first.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RainDropConnectClient.Controls
{
    /// <summary>
    /// Shows the frames of the loading GIF (Resources/loading.gif) in turn while the control is
    /// visible, and stops while it is hidden.
    /// </summary>
    public class AnimatedGifImage : Image
    {
        private readonly ReadOnlyCollection<BitmapFrame> _frames;
        private readonly DispatcherTimer _frameTimer;
        private int _frameIndex;

        public AnimatedGifImage()
        {
            var decoder = new GifBitmapDecoder(new Uri("pack://application:,,,/Resources/loading.gif"),
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // With OnLoad caching, the pixel data is read here in the constructor. Later ticks
            // only swap Source between frames already held in memory.
            _frames = decoder.Frames;
            // The first frame is shown at once, before the control becomes visible and the timer
            // starts.
            Source = _frames[0];

            _frameTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _frameTimer.Tick += FrameTimer_Tick;
            IsVisibleChanged += AnimatedGifImage_IsVisibleChanged;
        }

        private void FrameTimer_Tick(object? sender, EventArgs e)
        {
            // The modulo wraps the index back to zero. For example, with 12 frames, index 11
            // becomes (11 + 1) % 12 = 0 and the loop restarts.
            _frameIndex = (_frameIndex + 1) % _frames.Count;
            Source = _frames[_frameIndex];
        }

        /// <summary>
        /// IsVisible already holds the new value here. _frameIndex is kept across a stop, so
        /// showing the control again resumes from the frame it stopped on.
        /// </summary>
        private void AnimatedGifImage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                _frameTimer.Start();
            }
            else
            {
                _frameTimer.Stop();
            }
        }
    }
}
