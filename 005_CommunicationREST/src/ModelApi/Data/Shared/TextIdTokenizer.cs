/*
 * Turns space-separated text-ID strings into ITextId objects. A single token yields one object,
 * several tokens yield a CompositeTextId, and a token wrapped in single quotes becomes constant
 * text instead of a key. The placeholder overload turns key tokens into PlaceholderTextId objects
 * that carry the placeholder and its value. GetCorrectedTextId rewrites keys to a desired prefix,
 * recursing through composites.
 */
using System;
using System.Linq;
using Communication.Common.Data.Text;

namespace Communication.REST.ModelApi.Data.Shared;

internal static class TextIdTokenizer
{
   private const char TOKEN_SEPARATOR = ' ';
   private const char CONST_TEXT_TOKEN_QUOTES = '\'';

   public static ITextId? Parse(string? textId)
   {
      if (textId is null)
      {
         return null;
      }

      // Whitespace-only input such as "  " is kept verbatim as constant text, since splitting it
      // would yield no tokens.
      if (string.IsNullOrWhiteSpace(textId))
      {
         return new ConstantTextId(textId, doAddSpaceBefore: true, doAddSpaceAfter: true);
      }

      // RemoveEmptyEntries collapses runs of spaces, so "a  'b'" gives exactly the tokens "a" and
      // "'b'".
      string[] tokensRaw = textId.Split(TOKEN_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);

      if (tokensRaw.Length == 1)
      {
         return ParseTextIdToken(tokensRaw[0]);
      }
      
      var tokens = new ITextId[tokensRaw.Length];
      for (int i = 0; i < tokens.Length; i++)
      {
         tokens[i] = ParseTextIdToken(tokensRaw[i]);
      }

      return new CompositeTextId(tokens);
   }

   public static ITextId? Parse(string? textId, string placeholder, object? placeholderValue)
   {
      if (textId is null)
      {
         return null;
      }

      if (string.IsNullOrWhiteSpace(textId))
      {
         return new ConstantTextId(textId, doAddSpaceBefore: true, doAddSpaceAfter: true);
      }

      string[] tokensRaw = textId.Split(TOKEN_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);

      if (tokensRaw.Length == 1)
      {
         // The token parser throws ArgumentNullException for an empty placeholder. GrabTextId only
         // reaches this overload with a non-empty one.
         return ParseTextIdToken(tokensRaw[0], placeholder, placeholderValue);
      }
      
      var tokens = new ITextId[tokensRaw.Length];
      for (int i = 0; i < tokens.Length; i++)
      {
         tokens[i] = ParseTextIdToken(tokensRaw[i], placeholder, placeholderValue);
      }

      return new CompositeTextId(tokens);
   }

   /// <summary>
   /// Keys that already start with desiredPrefix are kept. Otherwise the first of "text-", "info-"
   /// or "help-" found at the start is stripped, and desiredPrefix is prepended. With the default,
   /// "info-speed" and "speed" both become "text-speed". Other kinds of ID, and null, are returned
   /// unchanged.
   /// </summary>
   public static ITextId? GetCorrectedTextId(ITextId? textId, string desiredPrefix = "text-")
   {
      switch (textId)
      {
         case CompositeTextId composite:
         {
            ITextId[] tokens = composite.GetTokens().Select(x => GetCorrectedTextId(x, desiredPrefix)).ToArray();
            return new CompositeTextId(tokens);
         }

         case TextId { } tId:
         {
            string textIdStr = tId.Key;
            if (textIdStr.StartsWith(desiredPrefix, StringComparison.Ordinal))
            {
               return textId;
            }
            
            string? prefix = "text-";
            if (!RemovePrefix(ref textIdStr, prefix))
            {
               prefix = "info-";
               if (!RemovePrefix(ref textIdStr, prefix))
               {
                  prefix = "help-";
                  RemovePrefix(ref textIdStr, prefix);
               }
            }

            string replacedKey = desiredPrefix + textIdStr;
            // If the ID is a PlaceholderTextId, its placeholder and value are carried over to the
            // new ID.
            return textId is PlaceholderTextId placeholder
               ? new PlaceholderTextId(replacedKey, placeholder.Placeholder, placeholder.PlaceholderValue)
               : new TextId(replacedKey);
         }
      }

      return textId;
   }

   /// <summary>
   /// Matches ordinally and case-sensitively, and shortens str in place on a match: "help-x"
   /// becomes "x". Returns false for an empty string or prefix.
   /// </summary>
   private static bool RemovePrefix(ref string str, in string prefix)
   {
      if (string.IsNullOrEmpty(str))
      {
         return false;
      }
      if (string.IsNullOrEmpty(prefix))
      {
         return false;
      }

      if (str.StartsWith(prefix, StringComparison.Ordinal))
      {
         int currLength = str.Length;
         int prefixLength = prefix.Length;
         str = str.Substring(prefixLength, currLength-prefixLength);
         return true;
      }

      return false;
   }

   private static ITextId ParseTextIdToken(string token)
   {
      token = token.Trim();

      // Trimming comes before the quote check, and Trim removes every leading and trailing quote,
      // so "'abc'" and "''abc''" both give the constant "abc".
      if (token.StartsWith(CONST_TEXT_TOKEN_QUOTES) && token.EndsWith(CONST_TEXT_TOKEN_QUOTES))
      {
         return new ConstantTextId(token.Trim(CONST_TEXT_TOKEN_QUOTES), doAddSpaceBefore: true, doAddSpaceAfter: true);
      }

      return new TextId(token);
   }

   private static ITextId ParseTextIdToken(string token, string? placeholder, object? placeholderValue)
   {
      if (string.IsNullOrEmpty(placeholder))
      {
         throw new ArgumentNullException(nameof(placeholder));
      }
      
      token = token.Trim();

      if (token.StartsWith(CONST_TEXT_TOKEN_QUOTES) && token.EndsWith(CONST_TEXT_TOKEN_QUOTES))
      {
         return new ConstantTextId(token.Trim(CONST_TEXT_TOKEN_QUOTES), doAddSpaceBefore: true, doAddSpaceAfter: true);
      }

      return new PlaceholderTextId(token, placeholder, placeholderValue);
   }

}
