/*
 * Builds a tree of element nodes from an HTML string by matching tags with a regular expression
 * and nesting them with a stack of open elements. The first matched tag must be html and becomes
 * the root. Each later opening tag becomes a child of the element on top of the stack, and each
 * closing tag must match that element and pops it. The text between a tag and the next matched tag
 * becomes the node's Value, and malformed structure throws. The finished nodes offer depth-first
 * lookups by tag name and attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace SAP.Net.Http
{
    internal class HtmlStripper
    {
        public class HtmlNode
        {
            /// <summary>
            /// Stays null until the first child is added, so a leaf has null rather than an empty
            /// list, and both searches check for that.
            /// </summary>
            internal List<HtmlNode> children;

            internal HtmlNode(string rawTag, string tagValue)
            {
                Tag = GetTagNameFromString(rawTag);
                Value = tagValue;
                Attributes = ParseAttributes(rawTag);
            }

            /// <summary>
            /// Takes the name up to the first space, otherwise up to the closing '&gt;' or '/&gt;'.
            /// For example, '&lt;br/&gt;' gives 'br' and '&lt;/div&gt;' gives '/div', which is why
            /// closing tags are recognised by a leading slash.
            /// </summary>
            private string GetTagNameFromString(string rawTag)
            {
                int endIndex = rawTag.IndexOf(' ');
                if (endIndex < 0)
                {
                    if (rawTag.EndsWith("/>"))
                    {
                        endIndex = rawTag.Length - 2;
                    }
                    else
                    {
                        endIndex = rawTag.Length - 1;
                    }
                }
                return rawTag.Substring(1, endIndex - 1);
            }

            /// <summary>
            /// Returns null when the tag has no space and so no attributes. Each '=' ends a key,
            /// which runs back to the end of the previous value and is trimmed. The character right
            /// after '=' is the value's delimiter, and the value runs to the next occurrence of
            /// that same character: in ' href="a.htm"' the key is 'href' and the value 'a.htm'.
            /// Keys are lower-cased and values HTML-decoded, and a repeated key makes
            /// Dictionary.Add throw.
            /// </summary>
            private Dictionary<string, string> ParseAttributes(string rawTag)
            {
                int parseIndex = rawTag.IndexOf(' ');
                if (parseIndex < 0)
                {
                    return null;
                }

                var attributes = new Dictionary<string, string>();
                
                int equalCharIndex = rawTag.IndexOf('=', parseIndex);
                while (equalCharIndex >= 0)
                {
                    var key = rawTag.Substring(parseIndex, equalCharIndex - parseIndex).Trim();
                    if (key == "=")
                    {
                        throw new Exception("invalid html content");
                    }

                    var nextValueDelimiter = rawTag.Substring(equalCharIndex + 1, 1)[0];

                    var nextValueDelimiterIndex = rawTag.IndexOf(nextValueDelimiter, equalCharIndex + 2);
                    // A value with no closing delimiter is rejected.
                    if (nextValueDelimiterIndex < 0)
                    {
                        throw new Exception("invalid html content");
                    }

                    var value = rawTag.Substring(equalCharIndex + 2, nextValueDelimiterIndex - equalCharIndex - 2);
                    attributes.Add(key.ToLower(), WebUtility.HtmlDecode(value));

                    // Resumes after the closing delimiter, so the next key starts there.
                    parseIndex = nextValueDelimiterIndex + 1;

                    equalCharIndex = rawTag.IndexOf('=', parseIndex);
                }
                
                return attributes;
            }

            /// <summary>
            /// Searches the descendants of startNode, not startNode itself, pre-order, so matches
            /// come back in document order. With attributeName null, a tag-name match suffices;
            /// otherwise an attribute's name and value must both compare equal under
            /// compareOptions. A child whose name matches but whose attributes don't is still
            /// searched below.
            /// </summary>
            private HtmlNode FirstOrDefault(HtmlNode startNode, string tagName, string attributeName, string attributeValue, StringComparison compareOptions)
            {
                if (startNode.children == null)
                {
                    return null;
                }

                foreach (var childNode in startNode.children)
                {
                    if (String.Compare(childNode.Tag, tagName, compareOptions) == 0)
                    {
                        if (attributeName == null)
                        {
                            return childNode;
                        }
                        else
                        {
                            if (childNode.Attributes != null)
                            {
                                var first = childNode.Attributes.SingleOrDefault(a => String.Compare(a.Key, attributeName, compareOptions) == 0
                                    && String.Compare(a.Value, attributeValue, compareOptions) == 0);
                                // A default KeyValuePair has a null Key, which signals that no
                                // attribute matched.
                                if (first.Key != null)
                                {
                                    return childNode;
                                }
                            }
                        }
                    }
                    if (childNode.children != null)
                    {
                        var result = FirstOrDefault(childNode, tagName, attributeName, attributeValue, compareOptions);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }

                return null;
            }

            public HtmlNode FirstOrDefault(string tagName, string attributeName, string attributeValue, StringComparison compareOptions)
            {
                return FirstOrDefault(this, tagName, attributeName, attributeValue, compareOptions);
            }

            /// <summary>
            /// Adds every descendant whose tag equals tagName ignoring case, in document order;
            /// matches are descended into too, so nested matches are also collected.
            /// </summary>
            private void GetTags(string tagName, HtmlNode startNode, List<HtmlNode> result)
            {
                if (startNode.children == null)
                {
                    return;
                }

                foreach (var childNode in startNode.children)
                {
                    if (String.Compare(childNode.Tag, tagName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        result.Add(childNode);
                    }
                    GetTags(tagName, childNode, result);
                }
            }

            /// <summary>
            /// Returns an empty list, never null, when nothing matches; the node it is called on is
            /// not included.
            /// </summary>
            public IReadOnlyList<HtmlNode> GetTags(string tagName)
            {
                var tags = new List<HtmlNode>();
                GetTags(tagName, this, tags);
                return tags;
            }

            public string Tag { get; private set; }

            public string Value { get; private set; }

            public Dictionary<string, string> Attributes { get; private set; }

            /// <summary>
            /// Null, not empty, for a node without children.
            /// </summary>
            public IReadOnlyList<HtmlNode> Children
            {
                get { return children; }
            }
        }

        private HtmlNode root;

        public HtmlNode Dom
        {
            get { return root; }
        }

        /// <summary>
        /// Text outside matched tags, such as a leading doctype or comments, never becomes a node
        /// and can only end up inside some tag's Value.
        /// </summary>
        public HtmlStripper(string htmlString)
        {
            // Matches opening, closing and self-closing tags whose names are word characters or
            // hyphens, with optional double-quoted, single-quoted or unquoted attributes. A '<'
            // followed by '!' cannot match.
            var tags = Regex.Matches(htmlString, @"</?[\w\-]+((\s+[\w\-]+(\s*=\s*(?:"".*?""|'.*?'|[^'"">\s]+))?)+\s*|\s*)/?>", RegexOptions.IgnoreCase);

            var stack = new Stack<HtmlNode>();

            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                // The first match becomes the root; it must be html, and its Value stays null.
                if (root == null)
                {
                    root = new HtmlNode(tag.Value, null);
                    if (String.Compare(root.Tag, "html", StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        //For now, we only support html
                        throw new Exception("invalid html content");
                    }

                    stack.Push(root);
                }
                else
                {
                    string textValue = null;

                    // Text runs from the end of this tag to the start of the next match; the last
                    // tag, and a tag directly followed by another, get null.
                    if (i + 1 < tags.Count)
                    {
                        var nextTag = tags[i + 1];

                        var startIndex = tag.Index + tag.Length;
                        var length = nextTag.Index - startIndex;
                        if (length != 0)
                        {
                            textValue = htmlString.Substring(startIndex, length);
                        }
                    }

                    var htmlTag = new HtmlNode(tag.Value, textValue);
                    // The root is never popped, because only '/html' could match it and that
                    // returns first, so Peek always finds an element.
                    var node = stack.Peek();
                    // Closing nodes are never attached, so any text that follows a closing tag is
                    // not stored.
                    if (htmlTag.Tag.StartsWith("/"))
                    {
                        //closing tag
                        if (String.Compare(htmlTag.Tag, @"/html", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Stops at the first closing html tag, ignoring later content and
                            // leaving any elements still open as they are.
                            return;
                        }

                        // A closing tag must name the innermost open element, ignoring case, so
                        // '<p><b></p>' throws.
                        if (String.Compare(node.Tag, htmlTag.Tag.Substring(1), StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new Exception("invalid html content");
                        }

                        stack.Pop();
                    }
                    else
                    {
                        //if this node doesn't have any child, create the child list
                        if (node.children == null)
                        {
                            node.children = new List<HtmlNode> { htmlTag };
                        }
                        else
                        {
                            node.children.Add(htmlTag);
                        }

                        //not closed tag
                        if (!tag.Value.EndsWith("/>") && String.Compare(htmlTag.Tag, "input", StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            // Only tags ending in '/>' and input tags stay off the stack. Any
                            // other tag, including a void one such as br written without a slash,
                            // stays open until its own closing tag.
                            stack.Push(htmlTag);
                        }
                    }
                }
            }
        }
    }
}
