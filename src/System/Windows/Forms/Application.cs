using System.Threading;


namespace System.Windows.Forms
{
    public class Application{

        /// <summary>
        /// Defines the ThreadException event handler. 
        /// </summary>
        public static Action<object, ThreadExceptionEventArgs>? ThreadException { get; set; }

        /// <summary>
        /// Does nothing; callers that pump messages just return at once.
        /// </summary>
        public static void DoEvents() {
        }

    }
}
