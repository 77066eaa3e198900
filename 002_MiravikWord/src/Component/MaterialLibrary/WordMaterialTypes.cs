/*
 * Fixed lowercase string keys for eight kinds of Word content, for code that names a material kind
 * with a plain string.
 */
using System;

namespace Miravik.Word.Component.MaterialLibrary
{
    public static class WordMaterialTypes
    {
        /// <summary>
        /// These are compile-time constants, so their values are copied into calling assemblies;
        /// changing one requires recompiling those callers.
        /// </summary>
        public const string Paragraph = "paragraph";
        public const string Table = "table";
        public const string Text = "text";
        public const string TextBox = "textbox";
        public const string Image = "image";
        public const string Chart = "chart";
        public const string Shape = "shape";
        public const string Object = "object";
    }
}
