namespace ValdeBex
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int mouse_cursor = 0x7f020000;
        }

        public partial class Id
        {
            public const int title_text = 0x7f050000;
            public const int lecturer_text = 0x7f050001;
            public const int cam_image = 0x7f050002;
            public const int screen_image = 0x7f050003;
            public const int chat_list = 0x7f050004;
            public const int chat_edit = 0x7f050005;
            public const int chat_send = 0x7f050006;
            public const int vod_panel = 0x7f050007;
            public const int vod_progress = 0x7f050008;
            public const int vod_time = 0x7f050009;
            public const int vod_pause = 0x7f05000a;
            public const int vod_speed = 0x7f05000b;
            public const int web_login = 0x7f05000c;
        }

        public partial class Layout
        {
            public const int main = 0x7f030000;
            public const int splash = 0x7f030001;
            public const int weblogin = 0x7f030002;
        }

        public partial class Style
        {
            public const int Theme_Splash = 0x7f060000;
        }
    }
}
