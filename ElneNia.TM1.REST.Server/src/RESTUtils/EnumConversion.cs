/*
 * Converts Newtonsoft JSON tokens into the server's enum values, and turns filter definitions into
 * an OData $filter string. Each converter is a JToken extension method that branches on the
 * token's Type and reads either an integer code or a lower-cased name. The attribute, chore,
 * element, member, user and cell-status converters throw on bad input. The authentication and
 * thread converters fall back to a default the caller supplies. The methods share no state, so
 * they can be called in any order.
 */
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils;

internal static class EnumConversion
{
   /// <summary>
   /// Null, unknown codes and unsupported token types throw rather than defaulting.
   /// </summary>
   public static AttributeType ToAttributeType(this JToken valueToConvert)
   {
      // Only a missing token (C# null) lands here. A JSON null literal arrives as a token of Type
      // Null, so it reaches the unsupported-type branch below instead.
      if (valueToConvert == null)
      {
         throw new ArgumentNullException(nameof(valueToConvert), "The specified attribute type cannot be null.");
      }

      // Only Integer tokens take the code path. A value written as 1.0 has Type Float and is
      // rejected as unsupported rather than rounded.
      if (valueToConvert.Type == JTokenType.Integer)
      {
         var intVal = (int)valueToConvert;

         // Numeric codes are 0-based here: 0 numeric, 1 string, 2 alias.
         return intVal == 0 ? AttributeType.Numeric : intVal == 1 ? AttributeType.String : intVal == 2 ? AttributeType.Alias : throw new ArgumentException("Unexpected attribute type: " + intVal, nameof(valueToConvert));
      }
      else if (valueToConvert.Type == JTokenType.String)
      {
         // ToLowerInvariant keeps the match independent of the server's culture. The text is not
         // trimmed, so " numeric" with a leading space throws.
         var enumVal = ((string)valueToConvert).ToLowerInvariant();
         // String names are matched case-insensitively, so "Alias" and "ALIAS" both map to Alias.
         return enumVal == "numeric" ? AttributeType.Numeric : enumVal == "string" ? AttributeType.String : enumVal == "alias" ? AttributeType.Alias : throw new ArgumentException("Unexpected attribute type: " + enumVal, nameof(valueToConvert));
      }
      else
      {
         // Booleans, floats, objects, arrays and JSON null all end here. The message names the
         // token type rather than its value.
         throw new ArgumentException("The specified argument type is not currently supported: " + valueToConvert.Type.ToString(), nameof(valueToConvert));
      }
   }

   /// <summary>
   /// Follows the same pattern as ToAttributeType: an integer code or a case-insensitive name is
   /// accepted, and every other input throws.
   /// </summary>
   public static ChoreExecutionMode ToChoreExecutionMode(this JToken valueToConvert)
   {
      if (valueToConvert == null)
      {
         throw new ArgumentNullException(nameof(valueToConvert), "The specified execution mode cannot be null.");
      }

      if (valueToConvert.Type == JTokenType.Integer)
      {
         var intVal = (int)valueToConvert;

         // Only 0 and 1 are accepted; any other integer throws.
         return intVal == 0 ? ChoreExecutionMode.SingleCommit : intVal == 1 ? ChoreExecutionMode.MultipleCommit : throw new ArgumentException("Unexpected chore execution mode: " + intVal, nameof(valueToConvert));
      }
      else if (valueToConvert.Type == JTokenType.String)
      {
         // Lowering first means "SingleCommit" and "SINGLECOMMIT" both become "singlecommit" and
         // map to SingleCommit.
         var enumVal = ((string)valueToConvert).ToLowerInvariant();
         // Names must match with no separator, so "single commit" is rejected.
         return enumVal == "singlecommit" ? ChoreExecutionMode.SingleCommit : enumVal == "multiplecommit" ? ChoreExecutionMode.MultipleCommit : throw new ArgumentException("Unexpected chore execution mode: " + enumVal, nameof(valueToConvert));
      }
      else
      {
         throw new ArgumentException("The specified argument type is not currently supported: " + valueToConvert.Type.ToString(), nameof(valueToConvert));
      }
   }

   /// <summary>
   /// Accepts the same three-way numeric/string shape as ToAttributeType, but the third member is
   /// Consolidated rather than Alias, and the integer codes are shifted by one.
   /// </summary>
   public static ElementType ToElementType(this JToken valueToConvert)
   {
      if (valueToConvert == null)
      {
         throw new ArgumentNullException(nameof(valueToConvert), "The specified element type cannot be null.");
      }

      if (valueToConvert.Type == JTokenType.Integer)
      {
         var intVal = (int)valueToConvert;

         // Element codes start at 1, unlike attribute codes: 1 numeric, 2 string, 3 consolidated;
         // 0 throws.
         return intVal == 1 ? ElementType.Numeric : intVal == 2 ? ElementType.String : intVal == 3 ? ElementType.Consolidated : throw new ArgumentException("Unexpected element type: " + (string)valueToConvert, nameof(valueToConvert));
      }
      else if (valueToConvert.Type == JTokenType.String)
      {
         var enumVal = ((string)valueToConvert).ToLowerInvariant();
         // The error message quotes the caller's original text rather than the lower-cased copy.
         // For example, "Leaf" is reported as "Leaf", not "leaf".
         return enumVal == "numeric" ? ElementType.Numeric : enumVal == "string" ? ElementType.String : enumVal == "consolidated" ? ElementType.Consolidated : throw new ArgumentException("Unexpected element type: " + (string)valueToConvert, nameof(valueToConvert));
      }
      else
      {
         throw new ArgumentException("The specified argument type is not currently supported: " + valueToConvert.Type.ToString(), nameof(valueToConvert));
      }
   }

   /// <summary>
   /// The five members share one ordering for both forms: code n and the n-th name in the string
   /// branch refer to the same member.
   /// </summary>
   public static MemberType ToMemberType(this JToken valueToConvert)
   {
      if (valueToConvert == null)
      {
         throw new ArgumentNullException(nameof(valueToConvert), "The specified member type cannot be null.");
      }

      if (valueToConvert.Type == JTokenType.Integer)
      {
         var intVal = (int)valueToConvert;

         // Codes 0 to 4 map in order from Unknown to Formula; other values throw.
         return intVal == 0 ? MemberType.Unknown : intVal == 1 ? MemberType.Regular : intVal == 2 ? MemberType.All : intVal == 3 ? MemberType.Measure : intVal == 4 ? MemberType.Formula : throw new ArgumentException("Unexpected formula type: " + (string)valueToConvert, nameof(valueToConvert));
      }
      else if (valueToConvert.Type == JTokenType.String)
      {
         var stringVal = ((string)valueToConvert).ToLowerInvariant();
         // For example, "ALL" lowers to "all" and maps to MemberType.All. Any name outside the
         // five throws, with the caller's casing kept in the message.
         return stringVal == "unknown" ? MemberType.Unknown : stringVal == "regular" ? MemberType.Regular : stringVal == "all" ? MemberType.All : stringVal == "measure" ? MemberType.Measure : stringVal == "formula" ? MemberType.Formula : throw new ArgumentException("Unexpected member type: " + (string)valueToConvert, nameof(valueToConvert));
      }
      else
      {
         throw new ArgumentException("The specified argument type is not currently supported: " + valueToConvert.Type.ToString(), nameof(valueToConvert));
      }
   }

   /// <summary>
   /// Unlike the other enum converters, this never throws: null, unknown codes, unknown names and
   /// other token types all return defaultValue.
   /// </summary>
   public static ServerAuthenticationMode ToAuthenticationType(this JToken valueToConvert, ServerAuthenticationMode defaultValue = ServerAuthenticationMode.Native)
   {
      // Starting from the default lets every unmatched branch simply leave the value untouched, so
      // no branch needs its own fallback.
      ServerAuthenticationMode userAuthMode = defaultValue;
      if (valueToConvert == null)
      {
         return userAuthMode;
      }
      else if (valueToConvert.Type == JTokenType.Integer)
      {
         // Codes start at 1, so 0 or 5 returns defaultValue rather than throwing.
         var intValue = (int)valueToConvert;

         // Integer codes order mixed mode second (2), while the string form names it "mixed".
         userAuthMode = intValue == 1 ? ServerAuthenticationMode.Native
                      : intValue == 2 ? ServerAuthenticationMode.NativeOrIntegrated
                      : intValue == 3 ? ServerAuthenticationMode.Integrated
                      : intValue == 4 ? ServerAuthenticationMode.Cam
                      : userAuthMode;
      }
      else if (valueToConvert.Type == JTokenType.String)
      {
         var stringValue = ((string)valueToConvert).ToLowerInvariant();
         // Names must match exactly after lowering. For example, "NativeOrIntegrated" or "cam "
         // with a trailing space returns defaultValue, because only "mixed" maps to
         // NativeOrIntegrated.
         userAuthMode = stringValue == "native" ? ServerAuthenticationMode.Native
                         : stringValue == "integrated" ? ServerAuthenticationMode.Integrated
                         : stringValue == "mixed" ? ServerAuthenticationMode.NativeOrIntegrated
                         : stringValue == "cam" ? ServerAuthenticationMode.Cam
                         : userAuthMode;
      }

      // Tokens of any other type, such as booleans or floats, skip both branches and also return
      // defaultValue.
      return userAuthMode;
   }

   /// <summary>
   /// Only string tokens are read; integers and unknown names return defaultValue.
   /// </summary>
   public static ThreadType ToThreadType(this JToken valueToConvert, ThreadType defaultValue = ThreadType.Unknown)
   {
      // Integer tokens match neither the null check nor the string branch, so they fall through to
      // return this default.
      ThreadType result = defaultValue;
      if (valueToConvert == null)
      {
         return result;
      }
      else if (valueToConvert.Type == JTokenType.String)
      {
         var enumVal = ((string)valueToConvert).ToLowerInvariant();
         // Only the whole lower-cased text is compared. For example, "User" maps to User, but
         // "user thread" or an empty string returns defaultValue.
         if (enumVal == "user")
         {
            result = ThreadType.User;
         }
         else if (enumVal == "system")
         {
            result = ThreadType.System;
         }
         else if (enumVal == "worker")
         {
            result = ThreadType.Worker;
         }
         else if (enumVal == "chore")
         {
            result = ThreadType.Chore;
         }
      }

      return result;
   }

   /// <summary>
   /// Matched by prefix, so a state such as "Wait:Lock" still maps to Wait; the order of checks
   /// decides overlapping prefixes.
   /// </summary>
   public static ThreadState ToThreadState(this JToken valueToConvert, ThreadState defaultValue = ThreadState.Unknown)
   {
      // Integer and other non-string tokens are not read and return this default.
      ThreadState result = defaultValue;
      if (valueToConvert == null)
      {
         return result;
      }
      else if (valueToConvert.Type == JTokenType.String)
      {
         var enumVal = ((string)valueToConvert).ToLowerInvariant();
         // For example, "Running" lowers to "running", starts with "run" and maps to Run. An empty
         // string matches no prefix and keeps defaultValue.
         if (enumVal.StartsWith("idle"))
         {
            result = ThreadState.Idle;
         }
         else if (enumVal.StartsWith("run"))
         {
            result = ThreadState.Run;
         }
         else if (enumVal.StartsWith("wait"))
         {
            result = ThreadState.Wait;
         }
         else if (enumVal.StartsWith("commit"))
         {
            result = ThreadState.Commit;
         }
         else if (enumVal.StartsWith("rollback"))
         {
            result = ThreadState.Rollback;
         }
         else if (enumVal.StartsWith("login"))
         {
            result = ThreadState.Login;
         }
      }

      return result;
   }

   /// <summary>
   /// The integer and string branches each return directly, so the final throw is reached only for
   /// tokens that are neither integers nor strings.
   /// </summary>
   public static UserTypes ToUserType(this JToken valueToConvert)
   {
      if (valueToConvert == null)
      {
         throw new ArgumentNullException(nameof(valueToConvert), "The specified user type cannot be null.");
      }

      if (valueToConvert.Type == JTokenType.Integer)
      {
         // An integer token outside 0 to 4 throws, with the number quoted in the message.
         var intVal = (int)valueToConvert;

         // Code 0 and the name "user" both mean a user without admin rights.
         return intVal == 0 ? UserTypes.NotAnAdmin : intVal == 1 ? UserTypes.SecurityAdmin : intVal == 2 ? UserTypes.DataAdmin : intVal == 3 ? UserTypes.Admin : intVal == 4 ? UserTypes.OperationsAdmin : throw new ArgumentException("Unexpected user type: " + intVal, nameof(valueToConvert));
      }

      if (valueToConvert.Type == JTokenType.String)
      {
         var enumVal = ((string)valueToConvert).ToLowerInvariant();
         // Matching is exact, so "admin" maps only to Admin, and forms such as "data admin" with a
         // space throw instead of matching DataAdmin.
         return enumVal == "user" ? UserTypes.NotAnAdmin : enumVal == "securityadmin" ? UserTypes.SecurityAdmin : enumVal == "dataadmin" ? UserTypes.DataAdmin : enumVal == "admin" ? UserTypes.Admin : enumVal == "operationsadmin" ? UserTypes.OperationsAdmin : throw new ArgumentException("Unexpected user type: " + enumVal, nameof(valueToConvert));
      }

      throw new ArgumentException("The specified argument type is not currently supported: " + valueToConvert.Type.ToString(), nameof(valueToConvert));
   }

   /// <summary>
   /// Integers are cast without range checks, so a code with no named member still yields that
   /// value; string tokens throw.
   /// </summary>
   public static CellUpdateableStatus ToCellUpdateableStatus(this JToken valueToConvert)
   {
      // No string names are accepted for this type, unlike the other throwing converters.
      if (valueToConvert == null)
      {
         throw new ArgumentNullException(nameof(valueToConvert), "The specified cell updateable status value cannot be null.");
      }
      if (valueToConvert.Type == JTokenType.Integer)
      {
         // For example, an integer token 7 becomes (CellUpdateableStatus)7 whether or not a member
         // has that value. Code that switches on the result should expect such values.
         return (CellUpdateableStatus)(int)valueToConvert;
      }
      // Every non-integer token, including strings, floats and JSON null, ends here. The message
      // embeds the token's JSON text.
      throw new ArgumentException($"Unexpected cell updateable status value: {valueToConvert}", nameof(valueToConvert));
   }

   /// <summary>
   /// Builds an OData $filter string, for example Name eq 'A' and Type ne 'B'; the operands are
   /// inserted as given, so quoting is the caller's task.
   /// </summary>
   public static string ToODataFilterExpression(this FilterDefinitions valueToConvert)
   {
      // A null FilterDefinitions object is rejected before its Filters list is read.
      if (valueToConvert == null)
      {
         throw new ArgumentNullException(nameof(valueToConvert), "The specified filter definitions cannot be null.");
      }

      // An empty list throws because joining nothing would give an empty filter string.
      if (valueToConvert.Filters == null || valueToConvert.Filters.Count == 0)
      {
         throw new ArgumentNullException(nameof(valueToConvert), "The specified list of filters cannot be empty.");
      }

      // Any operator other than Or joins the rules with "and".
      var joiner = valueToConvert.Operator == QueryLogicalOperator.Or ? " or " : " and ";
      // Every rule shares the one joiner and no parentheses are added, so a single call cannot mix
      // "and" with "or". For example, the rules Equals(Name,'A') and StartsWith(Name,'B') with Or
      // give Name eq 'A' or startswith(Name,'B').
      List<String> filterList = new List<string>();
      // Clauses are added in the order of Filters, so the output keeps the caller's rule order.
      foreach (var rule in valueToConvert.Filters)
      {
         switch (rule.FilterOption)
         {
            case QueryFilterOption.Contains:
               // Function forms put FilterExpression1 first. For example, Name and 'abc' give
               // contains(Name,'abc').
               filterList.Add($"contains({rule.FilterExpression1},{rule.FilterExpression2})");
               break;
            case QueryFilterOption.DoesNotContain:
               // Negated forms only prefix "not " to the function call, giving not
               // contains(Name,'abc').
               filterList.Add($"not contains({rule.FilterExpression1},{rule.FilterExpression2})");
               break;
            case QueryFilterOption.Equals:
               // Comparison forms place FilterExpression1 on the left of the OData operator. For
               // example, Price and 100 give Price eq 100. The ne, lt, le, gt and ge cases below
               // follow the same layout.
               filterList.Add($"{rule.FilterExpression1} eq {rule.FilterExpression2}");
               break;
            case QueryFilterOption.DoesNotEqual:
               filterList.Add($"{rule.FilterExpression1} ne {rule.FilterExpression2}");
               break;
            case QueryFilterOption.LessThan:
               filterList.Add($"{rule.FilterExpression1} lt {rule.FilterExpression2}");
               break;
            case QueryFilterOption.LessThanOrEqual:
               filterList.Add($"{rule.FilterExpression1} le {rule.FilterExpression2}");
               break;
            case QueryFilterOption.GreaterThan:
               filterList.Add($"{rule.FilterExpression1} gt {rule.FilterExpression2}");
               break;
            case QueryFilterOption.GreaterThanOrEqual:
               filterList.Add($"{rule.FilterExpression1} ge {rule.FilterExpression2}");
               break;
            case QueryFilterOption.StartsWith:
               // Like contains, the negated startswith and endswith cases below differ from their
               // positive forms only by the leading "not ".
               filterList.Add($"startswith({rule.FilterExpression1},{rule.FilterExpression2})");
               break;
            case QueryFilterOption.DoesNotStartWith:
               filterList.Add($"not startswith({rule.FilterExpression1},{rule.FilterExpression2})");
               break;
            case QueryFilterOption.EndsWith:
               filterList.Add($"endswith({rule.FilterExpression1},{rule.FilterExpression2})");
               break;
            case QueryFilterOption.DoesNotEndWith:
               filterList.Add($"not endswith({rule.FilterExpression1},{rule.FilterExpression2})");
               break;
            default:
               // A FilterOption outside the listed cases, such as one cast from an unlisted
               // integer, aborts the whole build. No partial filter string is returned.
               throw new ArgumentOutOfRangeException($"The specified filter option was invalid: {rule.FilterOption.ToString()}");
         }
      }
      // A single rule gives one expression with no joiner.
      return String.Join(joiner, filterList);
   }
}
