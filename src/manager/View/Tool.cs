/*
 * An immutable ITool whose values are set once by the constructor. Main uses Name as the link key,
 * Text in its messages and Type to choose between .7z and .exe handling.
 */
using manager.Abstract;

namespace manager.View
{
    public class Tool : ITool
    {
        public Tool(string name, string icon, string text, string regist, int type)
        {
            Name = name;
            Icon = icon;
            Text = text;
            Regist = regist;
            Type = type;
        }

        public string Name { get; }
        public string Icon { get; }
        public string Text { get; }
        public string Regist { get; }
        public int Type { get; }
    }
}
