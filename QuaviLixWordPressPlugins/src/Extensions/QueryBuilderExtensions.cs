/*
 * Translates Dynamics query pieces into the string values a WordPress user query uses. Condition
 * operators become comparison keywords, quavilix_ user attribute names become WordPress user
 * fields or icds_ meta keys, and query sort orders become OrderModel entries.
 * OrderExpressionToWpOrder depends on the field mapping and drops any sort whose attribute has no
 * mapping.
 */
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;

namespace QuaviLix.WordPressPlugins.Extensions
{
    public static class QueryBuilderExtensions
    {
        public static string MappingOperatorToWpOperator(this ConditionOperator conditionOperator)
        {
            // Equal and NotEqual become LIKE and NOT LIKE rather than "=", and Null maps to NOT
            // EXISTS. The date operators get plain comparisons, so OnOrAfter and GreaterEqual both
            // yield ">=".
            switch (conditionOperator)
            {
                case ConditionOperator.In:
                    return "IN";
                case ConditionOperator.NotIn:
                    return "NOT IN";
                case ConditionOperator.Equal:
                    return "LIKE";
                case ConditionOperator.NotEqual:
                    return "NOT LIKE";
                case ConditionOperator.Null:
                    return "NOT EXISTS";
                case ConditionOperator.NotNull:
                    return "EXISTS";
                case ConditionOperator.On:
                    return "=";
                case ConditionOperator.OnOrAfter:
                    return ">=";
                case ConditionOperator.OnOrBefore:
                    return "<=";
                case ConditionOperator.GreaterEqual:
                    return ">=";
                case ConditionOperator.GreaterThan:
                    return ">";
                case ConditionOperator.LessEqual:
                    return "<=";
                case ConditionOperator.LessThan:
                    return "<";
            }

            // Any operator not listed, such as Like or Between, gives null here, while the field
            // mapping below gives an empty string for unknown input.
            return null;
        }

        public static string MappingEntityUserFieldToWpUser(this string field)
        {
            // Matching is exact and case-sensitive. A null field falls through to default, and
            // quavilix_contact maps to icds_binding_ref rather than a contact field.
            switch (field)
            {
                case "quavilix_username":
                    return "username";
                case "quavilix_name":
                    return "name";
                case "quavilix_firstname":
                    return "first_name";
                case "quavilix_lastname":
                    return "last_name";
                case "quavilix_email":
                    return "email";
                case "quavilix_locale":
                    return "icds_locale";
                case "quavilix_binding":
                    return "icds_binding";
                case "quavilix_contact":
                    return "icds_binding_ref";
                case "quavilix_timezone":
                    return "icds_timezone";
                case "quavilix_loginlocked":
                    return "icds_disabled";
                case "quavilix_lastlogindate":
                    return "icds_last_login";

                // The empty string means "no WordPress equivalent". OrderExpressionToWpOrder
                // treats it as a signal to skip the sort.
                default:
                    return "";
            }
        }

        public static List<OrderModel> OrderExpressionToWpOrder(this QueryExpression query)
        {
            var orderModelList = new List<OrderModel>();

            // Sorts keep the order they have in query.Orders. For example, [quavilix_email
            // descending, quavilix_roles ascending] yields only {email, desc}, because roles has
            // no mapping. An empty Orders collection returns an empty list.
            foreach (var order in query.Orders)
            {
                // Every OrderType other than Ascending becomes "desc".
                var orderModel = new OrderModel
                {
                    Dir = order.OrderType == OrderType.Ascending ? "asc" : "desc"
                };

                var field = order.AttributeName.MappingEntityUserFieldToWpUser();
                // The model is added only after its field is set, so unmapped attributes never
                // appear in the list.
                if (!string.IsNullOrEmpty(field))
                {
                    orderModel.Field = field; orderModelList.Add(orderModel); 
                }

            }

            return orderModelList;
        }
    }
}
