/*
 * A minimal JSON builder and a flat JSON parser, which the cache file uses to write and read one
 * record per line. JsonWriter appends keys and values to a StringBuilder that starts with '{'.
 * m_Level stacks the closing characters of the levels still open. Commas depend on the last
 * character written, and GetResult closes each level still open. JsonReader walks one object's
 * key/value pairs in order: GetFirst resets the reader and reads the first pair, and each GetNext
 * reads the next pair into m_Key and m_Val.
 */
using System;
using System.Globalization;
using System.Text;

namespace MileFen
{
    class JsonWriter
    {
        private StringBuilder m_Builder;
        /// <summary>
        /// A stack of pending closing characters, innermost last. It starts with '}' for the root
        /// object that m_Builder opened.
        /// </summary>
        private StringBuilder m_Level;

        public JsonWriter()
        {
            m_Builder = new StringBuilder("{");
            m_Level = new StringBuilder("}");
        }

        /// <summary>
        /// Puts both builders back to an open root object so the writer can be reused. SaveState
        /// calls this after writing each record.
        /// </summary>
        public void Reset()
        {
            m_Builder.Clear();
            m_Builder.Append("{");
            m_Level.Clear();
            m_Level.Append("}");
        }

        /// <summary>
        /// Escapes the quote, backslash and slash, and turns backspace, form feed, newline,
        /// carriage return and tab into \b \f \n \r \t. All other characters are appended as they
        /// are.
        /// </summary>
        private void PutQuotedString(String Str)
        {
            int iLen = Str.Length;
            m_Builder.Append('"');
            for (int i = 0; i < iLen; i++) {
                char ch = Str[i];
                switch (ch) {
                    case '"':
                        m_Builder.Append('\\');
                        m_Builder.Append('\"');
                        break;
                    case '\\':
                        m_Builder.Append('\\');
                        m_Builder.Append('\\');
                        break;
                    case '/':
                        m_Builder.Append('\\');
                        m_Builder.Append('/');
                        break;
                    case '\b':
                        m_Builder.Append('\\');
                        m_Builder.Append('b');
                        break;
                    case '\f':
                        m_Builder.Append('\\');
                        m_Builder.Append('f');
                        break;
                    case '\n':
                        m_Builder.Append('\\');
                        m_Builder.Append('n');
                        break;
                    case '\r':
                        m_Builder.Append('\\');
                        m_Builder.Append('r');
                        break;
                    case '\t':
                        m_Builder.Append('\\');
                        m_Builder.Append('t');
                        break;
                    default:
                        m_Builder.Append(ch);
                        break;
                }
            }
            m_Builder.Append('"');
        }

        /// <summary>
        /// Appends a comma unless the last character is '{' or '[', that is, unless this is the
        /// first entry of the current level. For example, after {"a":1 the next Add writes ','
        /// first. The builder is never empty here, because it always starts with '{'.
        /// </summary>
        private void CheckComma()
        {
            int iLen = m_Builder.Length;
            iLen--;
            if (m_Builder[iLen] != '{' && m_Builder[iLen] != '[')
                m_Builder.Append(',');
        }

        /// <summary>
        /// A null Name writes no key, which is how bare array elements are added. The comma check
        /// still runs first.
        /// </summary>
        private void PutKey(String Name)
        {
            CheckComma();
            if (Name == null)
                return;
            PutQuotedString(Name);
            m_Builder.Append(':');
        }

        public void Add(String Name, int Int)
        {
            PutKey(Name);
            m_Builder.Append(Int.ToString());
        }

        public void Add(String Name, float Float)
        {
            PutKey(Name);
            // The invariant culture keeps '.' as the decimal separator whatever the system locale
            // is.
            m_Builder.Append(Float.ToString(CultureInfo.InvariantCulture));
        }

        public void Add(String Name, String String)
        {
            PutKey(Name);
            // A null string becomes the JSON literal null, without quotes.
            if (String == null) {
                m_Builder.Append("null");
                return;
            }
            PutQuotedString(String);
        }

        public void Add(String Name, bool Bool)
        {
            PutKey(Name);
            if (Bool)
                m_Builder.Append("true");
            else
                m_Builder.Append("false");
        }

        /// <summary>
        /// Pushes the matching ']' so EndLevel or GetResult can close the array later.
        /// </summary>
        public void AddArray(String Name)
        {
            PutKey(Name);
            m_Builder.Append('[');
            m_Level.Append(']');
        }

        public void AddObject(String Name)
        {
            PutKey(Name);
            m_Builder.Append('{');
            m_Level.Append('}');
        }

        /// <summary>
        /// Pops and writes the innermost closer. Once every closer, including the root '}', has
        /// been popped, further calls do nothing.
        /// </summary>
        public void EndLevel()
        {
            if (m_Level.Length <= 0)
                return;
            m_Builder.Append(m_Level[m_Level.Length - 1]);
            m_Level.Remove(m_Level.Length - 1, 1);
        }

        /// <summary>
        /// Appends the pending closers from innermost to outermost without popping them. For
        /// example, with an array open m_Level is "}]", so ']' then '}' are written. m_Level is
        /// left unchanged, so callers Reset before building the next object.
        /// </summary>
        public String GetResult()
        {
            int lev = m_Level.Length - 1;
            while (lev >= 0) {
                m_Builder.Append(m_Level[lev--]);
            }
            return m_Builder.ToString();
        }

        /// <summary>
        /// The length of the text so far, without the closers that GetResult would still add.
        /// </summary>
        public int GetActSize()
        {
            return m_Builder.Length;
        }
    }

    class JsonReader
    {
        private String m_Str;
        private int m_Pos;
        private int m_Len;
        /// <summary>
        /// Set once the object's closing '}' is reached, which makes every later GetNext return
        /// false.
        /// </summary>
        private bool m_WasEnd;

        /// <summary>
        /// The key and value of the latest pair. Unquoted values such as 42 or true are kept as raw
        /// text in m_Val.
        /// </summary>
        public String m_Key;
        public String m_Val;

        private void SkipWhite()
        {
            while (m_Pos < m_Len && (m_Str[m_Pos] == ' ' || m_Str[m_Pos] == '\t' ||
                    m_Str[m_Pos] == '\r' || m_Str[m_Pos] == '\n'))
                m_Pos++;
        }

        /// <summary>
        /// Called with m_Pos just past an opening quote; reads up to the closing quote and leaves
        /// m_Pos after it. The escapes t, n, r, b and f become control characters, and any other
        /// escaped character, such as a quote, backslash or slash, is kept as it is, mirroring
        /// JsonWriter. Returns false if the text ends before the closing quote.
        /// </summary>
        private bool DecodeString(bool is_val)
        {
            StringBuilder Str = new StringBuilder();

            while (m_Pos < m_Len) {
                if (m_Str[m_Pos] == '"') {
                    m_Pos++;
                    if (is_val)
                        m_Val = Str.ToString();
                    else
                        m_Key = Str.ToString();
                    return true;
                }
                else if (m_Str[m_Pos] == '\\') {
                    m_Pos++;
                    if (m_Pos >= m_Len)
                        return false;
                    switch (m_Str[m_Pos]) {
                        case 't':
                            Str.Append('\t');
                            break;
                        case 'n':
                            Str.Append('\n');
                            break;
                        case 'r':
                            Str.Append('\r');
                            break;
                        case 'b':
                            Str.Append('\b');
                            break;
                        case 'f':
                            Str.Append('\f');
                            break;
                        default: Str.Append(m_Str[m_Pos]);
                            break;
                    }
                    m_Pos++;
                }
                else
                    Str.Append(m_Str[m_Pos++]);
            }
            return false;
        }

        /// <summary>
        /// Reads one "key": value pair followed by ',' or '}'. It returns false if the syntax does
        /// not match or the value is an object or array. A true result on '}' still carries a valid
        /// pair. For example, in {"ti":"x","t":"a"}, GetFirst reads ti, GetNext reads t and sets
        /// m_WasEnd, and the following call returns false.
        /// </summary>
        public bool GetNext()
        {
            if (m_WasEnd)
                return false;
            SkipWhite();
            if (m_Pos >= m_Len || m_Str[m_Pos] != '"')
                return false;
            m_Pos++;
            if (!DecodeString(false))
                return false;
            SkipWhite();
            if (m_Pos >= m_Len || m_Str[m_Pos] != ':')
                return false;
            m_Pos++;
            SkipWhite();
            if (m_Pos >= m_Len || m_Str[m_Pos] == '{' || m_Str[m_Pos] == '[')
                return false;
            if (m_Str[m_Pos] == '"') {
                m_Pos++;
                if (m_Pos >= m_Len)
                    return false;
                if (!DecodeString(true))
                    return false;
            }
            else {
                // An unquoted value runs up to the next ',' or '}', so any whitespace before the
                // separator stays in m_Val.
                int begin = m_Pos;
                while (m_Pos < m_Len && m_Str[m_Pos] != ',' && m_Str[m_Pos] != '}')
                    m_Pos++;
                m_Val = m_Str.Substring(begin, m_Pos - begin);
            }
            SkipWhite();
            if (m_Pos >= m_Len)
                return false;
            if (m_Str[m_Pos] == ',') {
                m_Pos++;
                return true;
            }
            else if (m_Str[m_Pos] == '}') {
                // m_Pos stays on '}'; only the flag stops further reads.
                m_WasEnd = true;
                return true;
            }
            return false;
        }

         /// <summary>
         /// Resets all state so one reader can parse many lines. Returns false if the text, after
         /// leading whitespace, does not start with '{', or if the first pair fails to parse.
         /// </summary>
         public bool GetFirst(String Str)
        {
            m_Pos = 0;
            m_Len = Str.Length;
            m_Str = Str;
            m_WasEnd = false;
            SkipWhite();
            if (m_Pos >= m_Len || Str[m_Pos] != '{')
                return false;
            m_Pos++;
            return GetNext();
        }
    }
}
