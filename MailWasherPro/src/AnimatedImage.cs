/*
 * Plays a sequence of System.Drawing bitmaps, usually animated GIFs, as the frames of a WPF Image
 * by swapping its Source on a timer. Loading counts each bitmap's frames and reads its per-frame
 * delays. A thread-pool producer then turns frames into frozen BitmapSources and queues them, up
 * to MaxBufferSize at a time. A threading timer posts to the dispatcher, which dequeues one frame
 * per tick and reschedules the timer from that frame's delay. Two ManualResetEvents pass the queue
 * between producer and consumer, and a generation counter bumped on stop makes a stale producer
 * drop its work. Playback runs once through all frames and then stops.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace MailWasherPro
{
    /// <summary>
    /// Implements a <see cref="Image"/> deriving class that supports animated gif.
    /// </summary>
    public class AnimatedImage : System.Windows.Controls.Image
    {
        /// <summary>
        /// One delay per frame, in order across all loaded bitmaps, appended by ParseGif; indexed
        /// by _nCurrentFrame and multiplied by 10 to give the timer's due time in milliseconds.
        /// </summary>
        private List<int> Delays = new List<int>();

        private List<System.Drawing.Bitmap> loadedBitmaps = new List<System.Drawing.Bitmap>();

        /// <summary>
        /// Largest number of prerendered frames the producer queues before it blocks on
        /// bufferHasSpaceEvent.
        /// </summary>
        private const int MaxBufferSize = 7;

        /// <summary>
        /// Buffer to hold prerendered bmps
        /// </summary>
        readonly Queue<BitmapSource> buffer = new Queue<BitmapSource>();
        /// <summary>
        /// Guards buffer and the generation check-and-enqueue; the events are waited on outside it,
        /// so neither thread blocks while holding the lock.
        /// </summary>
        readonly object bufferLock = new object();
        /// <summary>
        /// Set when a frame is queued, when the producer ends and on stop; ConsumeBufferThread
        /// waits on it after the dispatcher finds the queue empty.
        /// </summary>
        readonly ManualResetEvent bufferHasItemEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled so the producer can fill the empty queue; the producer resets it when
        /// the queue is full, and it is set again after each dequeue and on stop.
        /// </summary>
        readonly ManualResetEvent bufferHasSpaceEvent = new ManualResetEvent(true);
        /// <summary>
        /// Stays true until the first frame after a start is shown, so AnimationLoaded fires once
        /// per StartAnimate.
        /// </summary>
        private bool initialLoad = true;

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        private int _nCurrentFrame;
        private int totalFrames;
        System.Threading.Timer timer;
        private bool _bIsAnimating;
        /// <summary>
        /// Incremented under bufferLock on every effective stop; a producer started with an older
        /// value discards its pending frame and exits. Volatile because the producer also reads it
        /// outside the lock.
        /// </summary>
        private volatile int _animationGeneration;

        public bool IsAnimating
        {
            get { return _bIsAnimating; }
        }

        /// <summary>
        /// Initializes the <see cref="AnimatedImage" /> class.
        /// </summary>
        static AnimatedImage()
        {
            // Makes the control look up a style keyed by AnimatedImage rather than the base Image
            // style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AnimatedImage),
                new FrameworkPropertyMetadata(typeof(AnimatedImage)));
        }

        /// <summary>
        /// Loads the animation sequence composed of animated gif.
        /// </summary>
        /// <param name="sequence">The sequence.</param>
        public void LoadAnimationSequence(params System.Drawing.Bitmap[] sequence)
        {
            // Stopping first wakes any running producer and bumps the generation, so it exits
            // instead of queuing frames from the old sequence.
            StopAnimate();
            loadedBitmaps.Clear();
            Delays.Clear();

            foreach (System.Drawing.Bitmap bmp in sequence)
            {
                loadedBitmaps.Add(bmp);
            }

            UpdateAnimatedBitmapSequence();
        }

        public event MWPEventDelegates.NoArgEventDelegate AnimationLoaded;

        public event MWPEventDelegates.NoArgEventDelegate AnimationStopped;

        protected virtual void OnAnimatedBitmapChanged(RoutedPropertyChangedEventArgs<System.Drawing.Bitmap> args)
        {
            try
            {
                this.RaiseEvent(args);
            }
            catch
            {
            }
        }

        private void FillBufferThread(Object o)
        {
            try
            {
                // Generation handed in by StartAnimate; it is compared before every enqueue.
                int generation = (int)o;
                foreach (System.Drawing.Bitmap bitmap in loadedBitmaps)
                {
                    int framesCount = GetFramesCount(bitmap);

                    for (int frame = 0; frame < framesCount; frame++)
                    {
                        // Change the Current Frame in the Bitmap
                        // Freze so that it can be consumed by another thread
                        // make sure the queue has space for the new BMP before adding it
                        bitmap.SelectActiveFrame(FrameDimension.Time, frame);

                        BitmapSource ret = CreateBitmapSourceFromBitmap(bitmap);
                        ret.Freeze();

                        lock (bufferLock)
                        {
                            // Reset only when full. With 7 frames queued, the wait below blocks
                            // until a dequeue or StopAnimate sets the event; with fewer it passes
                            // straight through.
                            if (buffer.Count == MaxBufferSize)
                            {
                                bufferHasSpaceEvent.Reset();
                            }
                        }

                        bufferHasSpaceEvent.WaitOne();

                        lock (bufferLock)
                        {
                            // A stop during the wait cleared the queue and bumped the generation,
                            // so this frame belongs to a finished run. The break leaves only the
                            // inner loop, and the check after it ends the outer one.
                            if (generation != _animationGeneration)
                            {
                                break;
                            }
                            buffer.Enqueue(ret);
                        }

                        // Wakes a ConsumeBufferThread that is waiting because the dispatcher found
                        // the queue empty.
                        bufferHasItemEvent.Set();

                        if (!_bIsAnimating)
                        {
                            break;
                        }
                    }

                    if (!_bIsAnimating || generation != _animationGeneration)
                    {
                        break;
                    }
                }

                // animation complete, if buffered thread is waiting release that thread.
                bufferHasItemEvent.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fallback consumer, queued by ChangeSource when the queue was empty. It blocks on the
        /// thread pool until a frame arrives or the producer ends or stops, then shows the frame
        /// and schedules the next tick. bmp stays null when it is woken with an empty queue, and
        /// SetSource ignores null, so the current image remains.
        /// </summary>
        private void ConsumeBufferThread(Object o)
        {
            BitmapSource bmp = null;

            // if we have items then get the item else wait for it
            bufferHasItemEvent.WaitOne();

            //  lock the buffer and deque one item
            lock (bufferLock)
            {
                if (buffer.Count > 0)
                {
                    bmp = buffer.Dequeue();
                }
            }

            // If the buffered thread is waiting for space in the queue, tell it there is now some.
            bufferHasSpaceEvent.Set();

            // Here AnimationLoaded is raised on a thread-pool thread, whereas ChangeSource raises
            // it on the UI thread.
            if (initialLoad)
            {
                AnimationLoaded?.Invoke(this);
                initialLoad = false;
            }


            // This must be placed on the UI thread
            MWPXThreadUtils.XThreadOneArgInvoke(SetSource, bmp);

            try
            {
                if (_bIsAnimating)
                {
                    // Same scheduling as ChangeSource: the next tick falls due after the current
                    // frame's delay times 10 ms.
                    timer.Change(Delays[_nCurrentFrame] * 10, 0);

                    _nCurrentFrame++;

                    // Reaching totalFrames ends playback; the sequence does not loop.
                    if (_nCurrentFrame == totalFrames)
                    {
                        StopAnimate();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread; anything that is not an ImageSource, including null, leaves
        /// Source unchanged.
        /// </summary>
        private void SetSource(object o)
        {
            if (o is ImageSource)
            {
                this.Source = (ImageSource)o;
            }
        }

        /// <summary>
        /// Update the <see cref="BitmapSource"/> when a new <see cref="System.Windows.Media.Imaging.BitmapSource"/> has to be shown.
        /// </summary>
        private void UpdateAnimatedBitmapSequence()
        {
            int framesCount = 0;

            // Each bitmap is re-encoded as GIF into memory so that ParseGif can read its per-frame
            // delays from the bytes.
            foreach (System.Drawing.Bitmap bmp in loadedBitmaps)
            {
                framesCount += GetFramesCount(bmp);

                MemoryStream data = new MemoryStream();

                // Save gif here
                bmp.Save(data, System.Drawing.Imaging.ImageFormat.Gif);
                data.Seek(0, SeekOrigin.Begin);

                byte[] buffer = new byte[data.Length];
                data.Read(buffer, 0, buffer.Length);

                this.ParseGif(buffer);

                data.Dispose();
            }

            totalFrames = framesCount;

            _nCurrentFrame = 0;

            // Created without a due time, so it does not fire until StartAnimate calls Change.
            timer = new System.Threading.Timer(this.OnFrameChanged);

            StartAnimate();
        }

        private void ParseGif(byte[] buffer)
        {
            ParseGif gif = new ParseGif();
            Delays.AddRange(gif.ParseGifDataStream(buffer, 0));
        }

        private int GetFramesCount()
        {
            return totalFrames;
        }

        /// <summary>
        /// Counts frames along the time dimension; an image that throws here is counted as one
        /// frame.
        /// </summary>
        private int GetFramesCount(System.Drawing.Bitmap bmp)
        {
            try
            {
                return bmp.GetFrameCount(System.Drawing.Imaging.FrameDimension.Time);
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Creates an BitmapSource from bitmap.
        /// </summary>
        /// <param name="bitmap">The bitmap.</param>
        /// <returns>BitmapSource of the original bitmap.</returns>
        public static System.Windows.Media.Imaging.BitmapSource CreateBitmapSourceFromBitmap(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");

            // GetHbitmap creates a GDI bitmap handle that this method owns. The finally deletes it
            // after WPF has copied the pixels; without that, every converted frame would leave a
            // GDI object behind.
            var hbitmap = bitmap.GetHbitmap();

            try
            {
                return Imaging.CreateBitmapSourceFromHBitmap(
                     hbitmap,
                     IntPtr.Zero,
                     Int32Rect.Empty,
                     System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hbitmap);
            }
        }

        /// <summary>
        /// Called when [frame changed].
        /// </summary>
        /// <param name="obj">The obj.</param>
        private void OnFrameChanged(Object obj)
        {
            try
            {
                // The timer callback runs on a thread-pool thread, so the frame swap is posted to
                // the dispatcher at Render priority without waiting for it.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new VoidDelegate(ChangeSource));
            }
            catch
            {
            }
        }

        delegate void VoidDelegate();

        /// <summary>
        /// Consumer on the UI thread, run once per timer tick. With frames queued, it reschedules
        /// the timer, shows the next frame, frees a slot and advances the index. With none queued,
        /// it hands the wait to ConsumeBufferThread so the dispatcher is never blocked.
        /// </summary>
        private void ChangeSource()
        {
            int bufferCount = 0;

            lock (bufferLock)
            {
                bufferCount = buffer.Count;
            }

            if (bufferCount > 0)
            {
                try
                {
                    // One-shot reschedule because the period is 0. For example, a delay of 5 makes
                    // the next tick due in 50 ms.
                    timer.Change(Delays[_nCurrentFrame] * 10, 0);

                    if (initialLoad)
                    {
                        AnimationLoaded?.Invoke(this);
                        initialLoad = false;
                    }

                    lock (bufferLock)
                    {
                        if (buffer.Count > 0)
                        {
                            this.Source = buffer.Dequeue();
                        }
                    }

                    // If the buffered thread is waiting for space in the queue, tell it there is now some.
                    bufferHasSpaceEvent.Set();

                    // update frame index
                    _nCurrentFrame++;

                    if (_nCurrentFrame == totalFrames)
                    {
                        StopAnimate();
                    }
                }
                catch
                {
                }
            }
            else
            {
                // Reset, then recheck under the lock. If the producer enqueued between the count
                // read and the reset, the event is set again, so ConsumeBufferThread does not wait
                // for a frame that is already queued.
                bufferHasItemEvent.Reset();
                lock (bufferLock)
                {
                    if (buffer.Count > 0)
                    {
                        bufferHasItemEvent.Set();
                    }
                }
                ThreadPool.QueueUserWorkItem(ConsumeBufferThread);
            }
        }

        /// <summary>
        /// Stop Animate
        /// </summary>
        public void StopAnimate()
        {
            try
            {
                // Does nothing when already stopped, so repeated calls raise AnimationStopped only
                // once.
                if (_bIsAnimating)
                {
                    // stop timer
                    timer.Change(Timeout.Infinite, Timeout.Infinite);

                    _bIsAnimating = false;

                    AnimationStopped?.Invoke(this);

                    // Clearing and bumping the generation in one lock means a producer rechecking
                    // under the lock sees the new generation before it can enqueue.
                    lock (bufferLock)
                    {
                        buffer.Clear();
                        _animationGeneration++;
                    }

                    // Releases both waiting threads: the producer then exits on its generation
                    // check, and the consumer finds an empty queue.
                    bufferHasItemEvent.Set();
                    bufferHasSpaceEvent.Set();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Start Animate
        /// </summary>
        public void StartAnimate()
        {
            try
            {
                if (!_bIsAnimating)
                {
                    _nCurrentFrame = 0;
                    // A due time of 0 with period 0 fires OnFrameChanged once, immediately; each
                    // shown frame schedules the next tick.
                    timer.Change(0, 0);
                    _bIsAnimating = true;
                    initialLoad = true;

                    // Passes the current generation so this producer can tell when a later stop
                    // has made it stale.
                    ThreadPool.QueueUserWorkItem(FillBufferThread, _animationGeneration);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tears down playback: stops it, disables and disposes the timer, drops the bitmaps,
        /// queued frames and shown image, then forces a garbage collection.
        /// </summary>
        public void UNregister()
        {
            try
            {
                StopAnimate();

                timer.Change(Timeout.Infinite, Timeout.Infinite);

                timer.Dispose();

                loadedBitmaps.Clear();
                lock (bufferLock)
                {
                    buffer.Clear();
                }

                this.Source = null;

                GC.Collect();
                GC.SuppressFinalize(this);
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch
            {
            }
        }
    }
}
