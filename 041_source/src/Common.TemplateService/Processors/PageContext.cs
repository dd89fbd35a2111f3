/*
 * Holds the rendering state for one page or fragment: a stack of traversal paths, layered variable
 * definitions, the top-level output elements, and named sections and components that are
 * themselves child PageContexts. Nodes appended through it have their ${name} and ${name:default}
 * placeholders replaced from the current definitions. StartScope and EndScope must be called in
 * pairs, as must PushPath and PopPath. Child contexts start from their parent's current path and
 * definitions, and component lookups fall back up the parent chain.
 */
using System;
using System.Linq;
using RadZen.Common.TemplateService.HTML;
using System.Collections.Generic;

namespace RadZen.Common.TemplateService.Processors
{
  public class PageContext
  {
    /// <summary>
    /// StartScope and EndScope replace this; EndScope restores the InnerDictionary of the current
    /// ConsolidatedDictionary layer.
    /// </summary>
    private IDictionary<string, object> definitions;
    private ProcessorContext context;
    private PageContext parentContext;
    /// <summary>
    /// The bottom entry is the path given to the constructor, and the top entry is the current
    /// Path.
    /// </summary>
    private Stack<TraversablePath> path;
    private List<HTMLElement> documentContent = new List<HTMLElement>();
    private IDictionary<string, IList<PageContext>> sectionContent = new Dictionary<string, IList<PageContext>>();
    private IDictionary<string, PageContext> components = new Dictionary<string, PageContext>();
    /// <summary>
    /// Each key has its own stack, so a nested setting of a key shadows the earlier one until it is
    /// released; a key is removed once its stack empties.
    /// </summary>
    private IDictionary<string, Stack<SubContextValue>> subContexts = new Dictionary<string, Stack<SubContextValue>>();

    /// <summary>
    /// When this is false, appended nodes keep their placeholders unchanged.
    /// </summary>
    public bool ProcessDefinitions { get; set; } = true;

    /**
     * Root constructor, used when the PageContext is created
     */
    public PageContext(TraversablePath path, ProcessorContext context)
    {
      this.context = context;
      this.path = new Stack<TraversablePath>();
      this.path.Push(path);
      this.definitions = new ConsolidatedDictionary<string, object>(context.Defines);
      this.parentContext = null;
    }

    /**
     * Construct child page contexts
     */
    public PageContext(PageContext parent, ProcessorContext context)
    {
      this.context = context;
      this.path = new Stack<TraversablePath>();
      // A child begins at the parent's current top path, not at the parent's root path.
      this.PushPath(parent.Path);
      this.definitions = new ConsolidatedDictionary<string, object>(parent.Defines);
      this.parentContext = parent;
    }

    public void StartScope()
    {
      // Each call wraps the current definitions in one more layer, which one EndScope call
      // removes.
      this.definitions = new ConsolidatedDictionary<string, object>(definitions);
    }

    public void EndScope()
    {
      if (!(definitions is ConsolidatedDictionary<string, object>))
      {
        throw new Exception("Definitions are not stored in a consolidated dictionary, can not unwrap the scope.");
      }
      if ((definitions as ConsolidatedDictionary<string, object>).InnerDictionary == null)
      {
        throw new Exception("Definitions are not sub-scoped, can not unwrap the scope.");
      }
      this.definitions = (definitions as ConsolidatedDictionary<string, object>).InnerDictionary;
    }

    public List<HTMLElement> Content => documentContent;
    public HTMLDocument ContentAsDocument
    {
      get
      {
        return documentContent.Any() ? new HTMLDocument(documentContent) : null;
      }
    }

    public IDictionary<string, IList<PageContext>> Sections => sectionContent;
    public IDictionary<string, PageContext> Components => components;
    public TraversablePath Path => this.path.Peek();
    public TraversablePath RootPath
    {
      get
      {
        // Walks up to the topmost ancestor, then takes the bottom of its stack, because a Stack
        // enumerates from top to bottom. For example, a root built with path A that later pushes B
        // still reports A, and so do all its children.
        if (parentContext != null)
        {
          return parentContext.RootPath;
        }
        return this.path.Last();
      }
    }

    public void PushPath(TraversablePath path) => this.path.Push(path);

    /// <summary>
    /// Calls must balance PushPath; popping the constructor's own path leaves an empty stack, and
    /// Path then throws.
    /// </summary>
    public TraversablePath PopPath() => path.Pop();

    public SubContextValue SubContext(string key)
    {
      if (!subContexts.ContainsKey(key))
      {
        return null;
      }
      return subContexts[key].Peek();
    }

    public SubContextValue SetSubcontext(string key, object subContext, HTMLElement element)
    {
      if (!subContexts.ContainsKey(key))
      {
        subContexts[key] = new Stack<SubContextValue>();
      }
      SubContextValue val = new SubContextValue() { Value = subContext, Element = element };
      subContexts[key].Push(val);
      return val;
    }

    /// <summary>
    /// Pops the latest value. After setting "x" to 1 and then 2, the first release returns 2 and
    /// SubContext gives 1; the second release returns 1, and SubContext then gives null.
    /// </summary>
    public SubContextValue ReleaseSubcontext(string key)
    {
      if (!subContexts.ContainsKey(key))
      {
        return null;
      }
      var result = subContexts[key].Pop();
      if (subContexts[key].Count == 0)
      {
        subContexts.Remove(key);
      }
      return result;
    }

    public PageContext Component(string name)
    {
      // Searches this context first and then each ancestor in turn; sibling and child contexts are
      // not searched, and null means no match.
      if (Components.ContainsKey(name)) return components[name];
      if (parentContext != null)
      {
        return parentContext.Component(name);
      }
      return null;
    }

    /// <summary>
    /// Gathers matches depth-first: first this context's own list for the name, then the results
    /// from every context in any section, then those from every component. A context listed under
    /// the name is both returned and searched in turn.
    /// </summary>
    public IList<PageContext> AllSections(string name)
    {
      var result = new List<PageContext>();
      if (sectionContent.ContainsKey(name))
      {
        result.AddRange(sectionContent[name]);
      }
      var collectedSections = sectionContent.Values.SelectMany(r => r).ToList();
      foreach (var section in collectedSections)
      {
        var subCollectedSectionResults = section.AllSections(name);
        if(subCollectedSectionResults != null)
        {
          result.AddRange(subCollectedSectionResults);
        }
      }
      var collectedComponents = components.Values.ToList();
      foreach (var component in collectedComponents)
      {
        var subCollectedComponentResults = component.AllSections(name);
        if(subCollectedComponentResults != null)
        {
          result.AddRange(subCollectedComponentResults);
        }
      }
      return result;
    }

    /**
     * clones the element (sans its children) and inserts the definitions and variables in the parent context.
     */
    public HTMLElement Append(HTMLElement element, HTMLElement parent, bool consolidate = true)
    {
      HTMLElement newElement = new HTMLElement(element);

      // A null parent makes the element a top-level entry of Content, which ContentAsDocument
      // wraps.
      if (parent == null)
      {
        documentContent.Add(element);
      }
      else if (parent != null)
      {
        (parent as HTMLElement).Add(element);
      }
      else
      {
        throw new Exception("Could not append element");
      }

      // Substitution covers only this element's attributes, not its children, and is skipped when
      // consolidate or ProcessDefinitions is false.
      if (consolidate)
      {
        ConsolidateVariables(element, this.Defines);
      }

      return newElement;
    }

    public HTMLText Append(HTMLText text, HTMLElement parent)
    {
      // Substitution is written to the new node built from text, and parent must not be null.
      HTMLText result = new HTMLText(text);
      ConsolidateVariables(result, this.Defines);
      parent.Add(result);
      return result;
    }

    public HTMLCData Append(HTMLCData text, HTMLElement parent)
    {
      HTMLCData result = new HTMLCData(text);
      ConsolidateVariables(result, this.Defines);
      parent.Add(result);
      return result;
    }

    /// <summary>
    /// Unknown section names throw KeyNotFoundException here, whereas AllSections returns an empty
    /// list for them.
    /// </summary>
    public IList<PageContext> this[string sectionName] => sectionContent[sectionName];

    public void AddToSection(string sectionName, PageContext context)
    {
      if (!sectionContent.ContainsKey(sectionName) || sectionContent[sectionName] == null)
      {
        sectionContent[sectionName] = new List<PageContext>();
      }
      sectionContent[sectionName].Add(context);
    }

    public void AddToComponents(string componentName, PageContext context)
    {
      // Names must be unique only within one context; a child may reuse a parent's name, and
      // Component on the child then finds the child's entry.
      if (components.ContainsKey(componentName))
      {
        throw new Exception("Two components may not use the same name " + componentName + ".");
      }
      components[componentName] = context;
    }

    public void DefineLocal(string name, object value)
    {
      this.definitions[name] = value;
    }

    public IDictionary<string, object> Defines => definitions;

    private void ConsolidateVariables(HTMLContainer node, IDictionary<string, object> defines)
    {
      if (!this.ProcessDefinitions)
      {
        return;
      }

      if (node is HTMLElement)
      {
        var element = node as HTMLElement;
        foreach (var attribute in element.Attributes())
        {
          var newValue = ConsolidateVariablesHelper.ConsolidateString(attribute.Value, defines);
          attribute.SetValue(newValue);
        }
      }

      if (node is HTMLText)
      {
        var element = node as HTMLText;
        var newValue = ConsolidateVariablesHelper.ConsolidateString(element.Value, defines);
        element.Value = newValue;
      }

      if (node is HTMLCData)
      {
        var element = node as HTMLCData;
        var newValue = ConsolidateVariablesHelper.ConsolidateString(element.Value, defines);
        element.Value = newValue;
      }
    }

    public object GetLocal(string name)
    {
      // A missing name yields an empty string rather than null or an exception.
      if (!definitions.ContainsKey(name)) return "";
      return this.definitions[name];
    }

    public object GetGlobal(string name) => context.GetGlobal(name);
  }


  public static class ConsolidateVariablesHelper
  {
    /// <summary>
    /// Matches the first ${...}. Group 1 is the text up to the first colon or closing brace, and
    /// group 2 is the optional default after the colon. For example, "${user.name:guest}" gives
    /// "user.name" and "guest", while "${a}" leaves group 2 unmatched.
    /// </summary>
    private static System.Text.RegularExpressions.Regex propertyExpression = new System.Text.RegularExpressions.Regex(@"\$\{(.*?)(?:[:](.*?)){0,1}\}", System.Text.RegularExpressions.RegexOptions.Compiled);
    public static string ConsolidateString(string value, IDictionary<string, object> defines)
    {
      if (!value.Contains("${"))
      {
        return value;
      }

      bool done = false;
      while (!done)
      {
        // Each pass rescans the whole string from the start, so a substituted value that itself
        // holds a placeholder is expanded in a later pass.
        var match = ConsolidateVariablesHelper.propertyExpression.Match(value);
        if (match.Success)
        {
          var replace = match.Groups[1].Value;
          try
          {
            var result = DottedFieldMapper.Get(replace, defines);
            value = value.Splice(match.Groups[0].Index, match.Groups[0].Length, result?.ToString() ?? "");
          }
          catch (FieldNotFoundException e)
          {
            // A default, even an empty one as in "${a:}", replaces the placeholder when the lookup
            // throws FieldNotFoundException; for example, "Hi ${name:guest}" becomes "Hi guest".
            if(match.Groups[2].Success)
            {
              var defaultVal = match.Groups[2].Value;
              value = value.Splice(match.Groups[0].Index, match.Groups[0].Length, defaultVal);
              continue;
            }
            // Without a default, the exception reaches the caller, and BaseProcessor lets it
            // through unwrapped.
            throw e;
          }
        }
        else
        {
          done = true;
        }
      }

      return value;
    }
  }
}
