// Test data: the classes that the tests choose in the Namespace, Class and Method lists.
using System;

// A public class in the global namespace, which the Namespace list leaves out.
public class Unnamed
{
}

namespace Samples.Shop
{
    public class Greeter
    {
        public string Name { get; set; }

        public string Join(string first, string second)
        {
            return first + "+" + second;
        }

        public string Fail()
        {
            throw new InvalidOperationException("boom");
        }

        public static int Flushes;

        public static string Flush()
        {
            Flushes++;
            throw new InvalidOperationException("flush");
        }

        public int Count(int value)
        {
            return value;
        }
    }

    public class Numbers
    {
        public int Twice(int value)
        {
            return 2 * value;
        }
    }

    public class Maker
    {
        public Maker(string name)
        {
        }

        public static string Echo(string text)
        {
            return text;
        }
    }
}

namespace Samples.Tools
{
    public static class Text
    {
        public static string Upper(string text)
        {
            return text.ToUpper();
        }
    }
}
