/*
 * Defines an enum with four categories: PHP, String, Comment and Keyword.
 */
using System;

namespace Renvilia.PHP.Blade
{
    public enum BladeType
    {
        PHP,
        String,
        Comment,
        Keyword,
    }
}
