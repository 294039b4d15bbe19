using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using System.Web.WebPages;
using System.Text.RegularExpressions;

namespace Forms.Mvc.Validations
{
    public static class ModelStateDictionaryExtensions
    {
        /// <summary>
        /// Checks if there are no errors for a certain field in a model.
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///             return RedirectToAction("AnotherAction");
        ///             
        ///        return View(emp);
        ///    }
        ///
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <typeparam name="TModel">the type for the model</typeparam>
        /// <typeparam name="TProperty">the type for the property</typeparam>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="expression"> The field that will be check if a error is found</param>  
        /// <returns> true or false for the result</returns>
        public static bool IsValidField<TModel, TProperty>(this ModelStateDictionary modelState,
            Expression<Func<TModel, TProperty>> expression) where TProperty : struct{
                if (expression == null)
                {
                    throw new ArgumentNullException("expression");
                }
                // The expression becomes its MVC field name, e.g. m => m.Info.FieldA gives
                // "Info.FieldA". That name must match the key the binder used.
                return modelState.IsValidField(ExpressionHelper.GetExpressionText(expression));
            }

            /// <summary>
            /// Checks if there are no errors for a certain field in a model.
            /// <example>
            /// The Model:
            /// <code>
            /// public class EmployeeModel()
            /// {
            ///     public int EmployeeID {get; set}
            ///     
            ///     public string FirstName {get; set}
            ///     
            ///     public string LastName {get; set}
            /// }
            /// </code>
            /// The could validation process:
            /// <code>
            /// [HttpPost]
            /// public ActionResult MyAction(EmployeeModel emp)
            /// {
            ///    if(!TryValidateModel(emp))
            ///    {
            ///        if(ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
            ///             return RedirectToAction("AnotherAction");
            ///             
            ///        return View(emp);
            ///    }
            ///
            ///    
            ///    return RedirectToAction("Default");
            /// }
            /// </code>
            /// </example>
            /// </summary>
            /// <typeparam name="TModel">the type for the model</typeparam>
            /// <param name="modelState">the modelState of the controller</param>
            /// <param name="expression"> The field that will be check if a error is found</param>  
            /// <returns> true or false for the result</returns>
            public static bool IsValidField<TModel>(this ModelStateDictionary modelState,
            Expression<Func<TModel, object>> expression)
            {
                if (expression == null)
                {
                    throw new ArgumentNullException("expression");
                }
                // With an object return type, a value-type member is wrapped in a conversion,
                // which GetMemberExpressionText looks through to the member path.
                return modelState.IsValidField(GetMemberExpressionText(expression));
            }

        /// <summary>
        /// Adds a error to a field with a manual msg.
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///             ModelState.AddModelError<EmployeeModel>(m => m.FirstName, "A error is shown in the FirstName");
        ///             
        ///        return View(emp);
        ///    }
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <typeparam name="TModel">the type for the model</typeparam>
        /// <typeparam name="TProperty">the type for the property</typeparam>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="expression"> The field that the error will be added</param> 
        /// <param name="errorMessage"> the msg of error</param>  
        public static void AddModelError<TModel, TProperty>(this ModelStateDictionary modelState,
            Expression<Func<TModel, TProperty>> expression, string errorMessage) where TProperty : struct
        {
            // The key is built from the expression text. An unknown key simply adds a new entry.
            modelState.AddModelError(ExpressionHelper.GetExpressionText(expression), errorMessage);
        }

        /// <summary>
        /// Adds a error to a field with a manual msg.
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///             ModelState.AddModelError<EmployeeModel>(m => m.FirstName, "A error is shown in the FirstName");
        ///             
        ///        return View(emp);
        ///    }
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <typeparam name="TModel">the type for the model</typeparam>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="expression"> The field that the error will be added</param> 
        /// <param name="errorMessage"> the msg of error</param>  
        public static void AddModelError<TModel>(this ModelStateDictionary modelState,
        Expression<Func<TModel, object>> expression, string errorMessage)
        {
            modelState.AddModelError(GetMemberExpressionText(expression), errorMessage);
        }

        /// <summary>
        /// Adds a exception to a field .
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///             ModelState.AddModelError<EmployeeModel>(m => m.FirstName, new ArgumentException("can't be null"));
        ///             
        ///        return View(emp);
        ///    }
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <typeparam name="TModel">the type for the model</typeparam>
        /// <typeparam name="TProperty">the type for the property</typeparam>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="expression"> The field that the exception would be added</param> 
        /// <param name="exception"> the exception being thrown</param>  
        public static void AddModelError<TModel, TProperty>(this ModelStateDictionary modelState,
            Expression<Func<TModel, TProperty>> expression, Exception exception) where TProperty : struct
        {
            modelState.AddModelError(ExpressionHelper.GetExpressionText(expression), exception);
        }

        /// <summary>
        /// Adds a exception to a field .
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///             ModelState.AddModelError<EmployeeModel>(m => m.FirstName, new ArgumentException("can't be null"));
        ///             
        ///        return View(emp);
        ///    }
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <typeparam name="TModel">the type for the model</typeparam>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="expression"> The field that the exception would be added</param> 
        /// <param name="exception"> the exception being thrown</param>  
        public static void AddModelError<TModel>(this ModelStateDictionary modelState,
        Expression<Func<TModel, object>> expression, Exception exception)
        {
            modelState.AddModelError(GetMemberExpressionText(expression), exception);
        }

        /// <summary>
        /// Adds a generic error to the model.
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///             ModelState.AddError("Generic error");
        ///              
        ///        return View(emp);
        ///    }
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="errorMessage"> the msg of error</param>  
        public static void AddError(this ModelStateDictionary modelState,
         string errorMessage)
        {
            // An empty key puts the error at model level rather than on a field, so it shows in a
            // validation summary but not beside an input.
            modelState.AddModelError(string.Empty, errorMessage);
        }

        /// <summary>
        /// removes a error from the model state.
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///         emp.FirstName = "Service Error Field"
        ///         
        ///         ModelState.Remove<EmployeeModel>(m => m.FirstName);
        ///         
        ///         TryValidateModel(emp);
        ///         
        ///        return View(emp);
        ///    }
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <typeparam name="TModel">the type for the model</typeparam>
        /// <typeparam name="TProperty">the type for the property</typeparam>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="expression"> The field that the exception would be added</param> 
        public static bool Remove<TModel, TProperty>(this ModelStateDictionary modelState,
            Expression<Func<TModel, TProperty>> expression)
            where TProperty : struct
        {
            // Returns false when no entry exists under that exact key. Nested keys are left in
            // place.
            return modelState.Remove(ExpressionHelper.GetExpressionText(expression));
        }
            /// <summary>
            /// removes a error from the model state.
            /// <example>
            /// The Model:
            /// <code>
            /// public class EmployeeModel()
            /// {
            ///     public int EmployeeID {get; set}
            ///     
            ///     public string FirstName {get; set}
            ///     
            ///     public string LastName {get; set}
            /// }
            /// </code>
            /// The could validation process:
            /// <code>
            /// [HttpPost]
            /// public ActionResult MyAction(EmployeeModel emp)
            /// {
            ///    if(!TryValidateModel(emp))
            ///    {
            ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
            ///         emp.FirstName = "Service Error Field"
            ///         
            ///         ModelState.Remove<EmployeeModel>(m => m.FirstName);
            ///         
            ///         TryValidateModel(emp);
            ///         
            ///        return View(emp);
            ///    }
            ///    
            ///    return RedirectToAction("Default");
            /// }
            /// </code>
            /// </example>
            /// </summary>
            /// <typeparam name="TModel">the type for the model</typeparam>
            /// <param name="modelState">the modelState of the controller</param>
            /// <param name="expression"> The field that the exception would be added</param> 
            public static bool Remove<TModel>(this ModelStateDictionary modelState,
            Expression<Func<TModel, object>> expression)
            {
                // Only the exact key is removed. RemoveWithPrefix clears nested entries.
                return modelState.Remove(GetMemberExpressionText(expression));
            }


        /// <summary>
        /// removes the keys of the given field and of the fields under it from the model state
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        ///     
        ///     public MoreInfo Info {get; set}
        ///     
        /// }
        /// 
        /// public class MoreInfo()
        /// {
        ///     public string FieldA {get; set}
        ///     
        ///     public string FieldB {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///         emp.FirstName = "Service Error Field"
        ///         
        ///         employee.Info = new MoreInfo(){FieldA = "Solved", FieldB = "Solved"};
        ///         
        ///         ModelState.Remove<EmployeeModel>(m => m.FirstName);
        ///         
        ///         if(emp.Info != null)
        ///             ModelState.RemoveWithPrefix<EmployeeModel>(m=>m.Info);
        ///         
        ///         TryValidateModel(emp);
        ///         
        ///        return View(emp);
        ///    }
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <typeparam name="TModel">the type for the model</typeparam>
        /// <typeparam name="TProperty">the type for the property</typeparam>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="expression"> The field that the exception would be added</param> 
        public static bool RemoveWithPrefix<TModel, TProperty>(this ModelStateDictionary modelState,
           Expression<Func<TModel, TProperty>> expression) where TProperty : struct
        {
            // Becomes true if at least one matching key was removed.
            var flag = false;
            var valueToCheck = ExpressionHelper.GetExpressionText(expression);
            // Keys are copied before the loop because entries are removed while iterating.
            foreach (var key in modelState.Keys.ToList())
            {
                if (key == null) continue;

                // "Info" removes "Info", "Info.*" and "Info[*]", not a sibling such as
                // "InfoExtra". The comparison is culture-sensitive.
                if (key.StartsWith(valueToCheck) && (valueToCheck.Length == 0 || key.Length == valueToCheck.Length || key[valueToCheck.Length] == '.' || key[valueToCheck.Length] == '['))
                    flag = modelState.Remove(key) || flag;
            }
            return flag;
        }
            /// <summary>
            /// removes the keys of the given field and of the fields under it from the model state
            /// <example>
            /// The Model:
            /// <code>
            /// public class EmployeeModel()
            /// {
            ///     public int EmployeeID {get; set}
            ///     
            ///     public string FirstName {get; set}
            ///     
            ///     public string LastName {get; set}
            ///     
            ///     public MoreInfo Info {get; set}
            ///     
            /// }
            /// 
            /// public class MoreInfo()
            /// {
            ///     public string FieldA {get; set}
            ///     
            ///     public string FieldB {get; set}
            /// }
            /// </code>
            /// The could validation process:
            /// <code>
            /// [HttpPost]
            /// public ActionResult MyAction(EmployeeModel emp)
            /// {
            ///    if(!TryValidateModel(emp))
            ///    {
            ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
            ///         emp.FirstName = "Service Error Field"
            ///         
            ///         employee.Info = new MoreInfo(){FieldA = "Solved", FieldB = "Solved"};
            ///         
            ///         ModelState.Remove<EmployeeModel>(m => m.FirstName);
            ///         
            ///         if(emp.Info != null)
            ///             ModelState.RemoveWithPrefix<EmployeeModel>(m=>m.Info);
            ///         
            ///         TryValidateModel(emp);
            ///         
            ///        return View(emp);
            ///    }
            ///    
            ///    return RedirectToAction("Default");
            /// }
            /// </code>
            /// </example>
            /// </summary>
            /// <typeparam name="TModel">the type for the model</typeparam>
            /// <param name="modelState">the modelState of the controller</param>
            /// <param name="expression"> The field that the exception would be added</param> 
            public static bool RemoveWithPrefix<TModel>(this ModelStateDictionary modelState,
        Expression<Func<TModel, object>> expression)
            {
                var flag = false;
                var valueToCheck = GetMemberExpressionText(expression);
                // Keys are snapshotted because the loop removes from the dictionary.
                foreach (var key in modelState.Keys.ToList())
                {
                    if (key == null) continue;

                    // Only the field and the keys under it match, not sibling keys that share
                    // the text prefix.
                    if (key.StartsWith(valueToCheck) && (valueToCheck.Length == 0 || key.Length == valueToCheck.Length || key[valueToCheck.Length] == '.' || key[valueToCheck.Length] == '['))
                        flag = modelState.Remove(key) || flag;
                }
                return flag;
            }

        /// <summary>
        /// removes all the keys that an index that is specified by the method from the model state.
        /// <example>
        /// The Model:
        /// <code>
        /// public class EmployeeModel()
        /// {
        ///     public int EmployeeID {get; set}
        ///     
        ///     public string FirstName {get; set}
        ///     
        ///     public string LastName {get; set}
        ///     
        ///     public Departments[] AssignedDepartments {get; set}
        /// }
        /// 
        /// public class Departments()
        /// {
        ///     public int IDDepartment {get; set}
        ///     
        ///     public string DepartmentName {get; set}
        /// }
        /// </code>
        /// The could validation process:
        /// <code>
        /// [HttpPost]
        /// public ActionResult MyAction(EmployeeModel emp)
        /// {
        ///    if(!TryValidateModel(emp))
        ///    {
        ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
        ///         emp.FirstName = "Service Error Field"
        ///         
        ///         emp.AssignedDepartments = new Departments[]{Departments{IDDepartment = 1, Departments = "Development"}, Departments{IDDepartment = -1, DepartmentName = "IT"}, Departments{IDDepartment = 1, Departments = "Marketing"}};
        ///         
        ///         ModelState.Remove<EmployeeModel>(m => m.FirstName);
        ///         
        ///         if(emp.Info != null)
        ///             ModelState.RemoveWithPrefix<EmployeeModel>(m=>m.Info);
        ///              
        ///         for (int i = 0; i < emp.AssignedDepartments.Count; i++)
        ///         {
        ///             if(emp.AssignedDepartments[i] == -1)
        ///                 ModelState.RemoveWithPrefixIndexer(r => m => m.AssignedDepartments[r]);
        ///         }
        ///         
        ///         TryValidateModel(emp);
        ///         
        ///        return View(emp);
        ///    }
        ///    
        ///    return RedirectToAction("Default");
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <typeparam name="TModel">the type for the model</typeparam>
        /// <typeparam name="TProperty">the type for the property</typeparam>
        /// <param name="modelState">the modelState of the controller</param>
        /// <param name="expression"> The field that the exception would be added</param> 
        public static bool RemoveWithPrefixIndexer<TModel, TProperty>(this ModelStateDictionary modelState, Func<int,Expression<Func<TModel, TProperty>> >expressionFunc) where TProperty : struct
        {
            // The selector is called once with -1 as a marker index. The expression it returns is
            // only turned into text, never run against a model, so -1 does not need to be a valid
            // index.
            var expression = expressionFunc(-1);
            var flag = false;
            // Turns the generated key into a pattern by putting "*" where the -1 index was, e.g.
            // "AssignedDepartments[-1]" becomes "AssignedDepartments[*]". Any other "-1" text in
            // the key is replaced too.
            var valueToCheck = ExpressionHelper.GetExpressionText(expression).Replace((-1).ToString(), "*");
            // Keys are copied with ToList first because the loop removes entries, and removing
            // from the live key collection while enumerating it would throw.
            foreach (var key in modelState.Keys.ToList())
            {
                if (key == null) continue;

                // Every bracketed part of a key, whatever it holds, is rewritten to "[*]" so that
                // any index matches the pattern. For example
                // "AssignedDepartments[2].DepartmentName" becomes
                // "AssignedDepartments[*].DepartmentName".
                var regex = new Regex(@"\[([^\]]+)\]");
                var actualFormat = regex.Replace(key, "[*]");
                // The prefix test runs on the rewritten key but removes the original key. This
                // means every item of the list is cleared, not just one index.
                if (actualFormat.StartsWith(valueToCheck))
                    flag = modelState.Remove(key) || flag;
            }
            // Returns true if at least one key was removed and false if none matched.
            return flag;
        }
            /// <summary>
            /// removes all the keys that an index that is specified by the method from the model state.
            /// <example>
            /// The Model:
            /// <code>
            /// public class EmployeeModel()
            /// {
            ///     public int EmployeeID {get; set}
            ///     
            ///     public string FirstName {get; set}
            ///     
            ///     public string LastName {get; set}
            ///     
            ///     public Departments[] AssignedDepartments {get; set}
            /// }
            /// 
            /// public class Departments()
            /// {
            ///     public int IDDepartment {get; set}
            ///     
            ///     public string DepartmentName {get; set}
            /// }
            /// </code>
            /// The could validation process:
            /// <code>
            /// [HttpPost]
            /// public ActionResult MyAction(EmployeeModel emp)
            /// {
            ///    if(!TryValidateModel(emp))
            ///    {
            ///        if(!ModelState.IsValidField<EmployeeModel>(m => m.FirstName))
            ///         emp.FirstName = "Service Error Field"
            ///         
            ///         emp.AssignedDepartments = new Departments[]{Departments{IDDepartment = 1, Departments = "Development"}, Departments{IDDepartment = -1, DepartmentName = "IT"}, Departments{IDDepartment = 1, Departments = "Marketing"}};
            ///         
            ///         ModelState.Remove<EmployeeModel>(m => m.FirstName);
            ///         
            ///         if(emp.Info != null)
            ///             ModelState.RemoveWithPrefix<EmployeeModel>(m=>m.Info);
            ///              
            ///         for (int i = 0; i < emp.AssignedDepartments.Count; i++)
            ///         {
            ///             if(emp.AssignedDepartments[i] == -1)
            ///                 ModelState.RemoveWithPrefixIndexer(r => m => m.AssignedDepartments[r]);
            ///         }
            ///         
            ///         TryValidateModel(emp);
            ///         
            ///        return View(emp);
            ///    }
            ///    
            ///    return RedirectToAction("Default");
            /// }
            /// </code>
            /// </example>
            /// </summary>
            /// <typeparam name="TModel">the type for the model</typeparam>
            /// <param name="modelState">the modelState of the controller</param>
            /// <param name="expression"> The field that the exception would be added</param> 
            public static bool RemoveWithPrefixIndexer<TModel>(this ModelStateDictionary modelState, Func<int,Expression<Func<TModel, object>> >expressionFunc) 
            {
                // Same marker scheme as the value-type overload: -1 only stands in for the index
                // while the key text is built.
                var expression = expressionFunc(-1);
                var flag = false;
                // For object selectors the "-1" inside the key text is replaced with "*". This
                // must line up with the "[*]" the regex below produces.
                var valueToCheck = GetMemberExpressionText(expression).Replace((-1).ToString(), "*");
                foreach (var key in modelState.Keys.ToList())
                {
                    if (key == null) continue;

                    // Each key is normalised to "[*]" per bracket before comparing, so the removal
                    // spans all indexes.
                    var regex = new Regex(@"\[([^\]]+)\]");
                    var actualFormat = regex.Replace(key, "[*]");
                    if (actualFormat.StartsWith(valueToCheck))
                        flag = modelState.Remove(key) || flag;
                }
                return flag;
            }

        /// <summary>
        /// The field name of an object-typed selector. A value-type member is wrapped in a
        /// conversion to object, which ExpressionHelper.GetExpressionText does not look through.
        /// </summary>
        private static string GetMemberExpressionText<TModel>(Expression<Func<TModel, object>> expression)
        {
            var conversion = expression.Body as UnaryExpression;
            if (conversion != null && conversion.NodeType == ExpressionType.Convert)
                return ExpressionHelper.GetExpressionText(Expression.Lambda(conversion.Operand, expression.Parameters));
            return ExpressionHelper.GetExpressionText(expression);
        }
    }

}
