/*
 * Empty panel stub: the constructor and the write-only Pause setter do nothing.
 */
namespace LansaLin
{
    public class AVPanel
    {
        public AVPanel()
        {
        }

        public bool Pause
        {
            set
            {
            }
        }
    }
}
