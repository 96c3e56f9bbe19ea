/*
 * Decides whether the caret is inside a file path, inside a %variable% name, or neither, and where
 * completion should start. For non-expandable values the whole text up to the caret is treated as
 * a path; otherwise only the semicolon-separated segment that ends at the caret is examined.
 */
using System;

namespace RapidEE.Services.ContentAssist;

public readonly record struct ModeResolution(CompletionMode Mode, int Anchor);

public static class ModeResolver
{
    public static ModeResolution Determine(string text, int caret, bool isExpandable)
    {
        if (string.IsNullOrEmpty(text) || caret <= 0)
        {
            return new ModeResolution(CompletionMode.None, 0);
        }

        if (caret > text.Length)
        {
            caret = text.Length;
        }
        if (!isExpandable)
        {
            return new ModeResolution(CompletionMode.Path, 0);
        }

        // The anchor is one past the last ';' before the caret, or 0 when there is none.
        int anchor = text.LastIndexOf(';', caret - 1, caret) + 1;
        if (anchor >= caret)
        {
            return new ModeResolution(CompletionMode.None, 0);
        }

        int percentCount = 0;
        int lastPercent = -1;
        for (int i = anchor; i < caret; i++)
        {
            if (text[i] == '%')
            {
                percentCount++;
                lastPercent = i;
            }
        }

        if (percentCount == 0)
        {
            return new ModeResolution(CompletionMode.Path, anchor);
        }

        // An odd count means an open reference, and the name starts after the last percent sign.
        // Example: "a;%TE" with caret 5 gives anchor 2, one percent sign, and Variable mode at 3.
        if ((percentCount & 1) == 1)
        {
            return new ModeResolution(CompletionMode.Variable, lastPercent + 1);
        }

        // With an even count every reference is closed, so it is a path only if a separator
        // follows the last one, as in "%TEMP%\x".
        for (int i = lastPercent + 1; i < caret; i++)
        {
            if (text[i] == '\\' || text[i] == '/')
            {
                return new ModeResolution(CompletionMode.Path, anchor);
            }
        }

        return new ModeResolution(CompletionMode.None, 0);
    }
}
