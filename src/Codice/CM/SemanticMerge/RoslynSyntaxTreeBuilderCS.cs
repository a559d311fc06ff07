/*
 * Parses C# text with Roslyn and turns the syntax into SpanNode values, which SpanTreeBuilder
 * makes into the TreeNode together with the parse errors RoslynCommon reports. Namespaces and type
 * declarations are containers whose members are read recursively. Every other recognised node
 * becomes a leaf with a kind, an identifier and, for methods and properties, a body text; a node
 * GetKind doesn't recognise is dropped.
 */
using System.Collections.Generic;

using Codice.Tree;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Parses C# with Roslyn. Namespaces and types are containers; members, usings, attribute
    /// lists and enums are leaves. Each declaration spans its full text, trivia included, so the
    /// declarations tile the file.
    /// </summary>
    public class RoslynSyntaxTreeBuilderCS : IParser
    {
        public TreeNode Parse(string fileName, string content)
        {
            SyntaxTree tree = CSharpSyntaxTree.ParseText(content ?? string.Empty);
            CompilationUnitSyntax root = (CompilationUnitSyntax)tree.GetRoot();

            List<SpanNode> declarations = new List<SpanNode>();

            // The compilation unit's children are its extern aliases, usings, attribute lists and
            // members, and each is read as one top-level declaration.
            foreach (SyntaxNode child in root.ChildNodes())
                AddDeclaration(declarations, child);

            return new SpanTreeBuilder(content).Build(
                fileName, declarations, RoslynCommon.GetFileErrors(tree, root));
        }

        static void AddDeclaration(List<SpanNode> declarations, SyntaxNode node)
        {
            SpanNode result = BuildSpanNode(node);

            if (result != null)
                declarations.Add(result);
        }

        static SpanNode BuildSpanNode(SyntaxNode node)
        {
            SpanNode result = new SpanNode();
            // FullSpan takes in the leading and trailing trivia, so comments and blank lines
            // around a declaration belong to it and neighbouring declarations touch.
            result.Start = node.FullSpan.Start;
            result.End = node.FullSpan.End;

            if (node is BaseNamespaceDeclarationSyntax)
            {
                BaseNamespaceDeclarationSyntax ns = (BaseNamespaceDeclarationSyntax)node;
                result.Kind = "namespace";
                result.Identifier = ns.Name.ToString();
                result.IsContainer = true;

                foreach (SyntaxNode child in ns.ChildNodes())
                {
                    // The namespace name is the namespace's identifier, not a child declaration,
                    // so it is skipped among the child nodes.
                    if (child == ns.Name)
                        continue;

                    AddDeclaration(result.Children, child);
                }

                return result;
            }

            if (node is TypeDeclarationSyntax)
            {
                TypeDeclarationSyntax type = (TypeDeclarationSyntax)node;
                // Only a TypeDeclarationSyntax is a container here; enums and delegates are not of
                // that type and fall through to the leaf kinds below.
                result.Kind = GetTypeKind(type);
                result.Identifier = type.Identifier.ValueText;
                result.IsContainer = true;

                foreach (MemberDeclarationSyntax member in type.Members)
                    AddDeclaration(result.Children, member);

                return result;
            }

            result.Kind = GetKind(node);
            if (result.Kind == null)
                return null;

            result.Identifier = GetIdentifier(node);
            result.Body = GetBody(node);
            return result;
        }

        static string GetTypeKind(TypeDeclarationSyntax type)
        {
            if (type is ClassDeclarationSyntax)
                return "class";
            if (type is StructDeclarationSyntax)
                return "struct";
            if (type is InterfaceDeclarationSyntax)
                return "interface";
            // A record struct is a RecordDeclarationSyntax, not a StructDeclarationSyntax, so it
            // gets record; any other type declaration gets type.
            if (type is RecordDeclarationSyntax)
                return "record";
            return "type";
        }

        static string GetKind(SyntaxNode node)
        {
            if (node is UsingDirectiveSyntax) return "using";
            if (node is ExternAliasDirectiveSyntax) return "extern alias";
            if (node is AttributeListSyntax) return "attribute";
            if (node is EnumDeclarationSyntax) return "enum";
            if (node is DelegateDeclarationSyntax) return "delegate";
            if (node is MethodDeclarationSyntax) return "method";
            if (node is ConstructorDeclarationSyntax) return "constructor";
            if (node is DestructorDeclarationSyntax) return "destructor";
            if (node is FieldDeclarationSyntax) return "field";
            if (node is EventFieldDeclarationSyntax) return "event";
            if (node is EventDeclarationSyntax) return "event";
            if (node is PropertyDeclarationSyntax) return "property";
            if (node is IndexerDeclarationSyntax) return "indexer";
            if (node is OperatorDeclarationSyntax) return "operator";
            if (node is ConversionOperatorDeclarationSyntax) return "operator";
            if (node is GlobalStatementSyntax) return "statement";
            // MemberDeclarationSyntax is the catch-all and must stay last, because every member
            // kind checked above derives from it.
            if (node is MemberDeclarationSyntax) return "member";
            return null;
        }

        /// <summary>
        /// Methods, constructors, indexers and operators carry their parameter list text, so
        /// overloads get distinct identifiers. Add(int a, int b) and Add(string s) differ, but so
        /// do Add(int a) and Add(int b), because parameter names and spacing are part of the text.
        /// </summary>
        static string GetIdentifier(SyntaxNode node)
        {
            if (node is UsingDirectiveSyntax)
                return ((UsingDirectiveSyntax)node).NamespaceOrType?.ToString() ?? node.ToString().Trim();
            if (node is EnumDeclarationSyntax)
                return ((EnumDeclarationSyntax)node).Identifier.ValueText;
            if (node is DelegateDeclarationSyntax)
                return ((DelegateDeclarationSyntax)node).Identifier.ValueText;
            if (node is MethodDeclarationSyntax)
            {
                MethodDeclarationSyntax method = (MethodDeclarationSyntax)node;
                return method.Identifier.ValueText + method.ParameterList.ToString();
            }
            if (node is ConstructorDeclarationSyntax)
            {
                ConstructorDeclarationSyntax ctor = (ConstructorDeclarationSyntax)node;
                // The static prefix keeps a static constructor Foo() apart from an instance
                // constructor Foo().
                string prefix = ctor.Modifiers.Any(SyntaxKind.StaticKeyword) ? "static " : string.Empty;
                return prefix + ctor.Identifier.ValueText + ctor.ParameterList.ToString();
            }
            if (node is DestructorDeclarationSyntax)
                return "~" + ((DestructorDeclarationSyntax)node).Identifier.ValueText;
            if (node is BaseFieldDeclarationSyntax)
            {
                List<string> names = new List<string>();
                foreach (VariableDeclaratorSyntax variable in
                    ((BaseFieldDeclarationSyntax)node).Declaration.Variables)
                    names.Add(variable.Identifier.ValueText);
                // A field or event field that declares several variables is one declaration named
                // by all of them; int a, b; gives a, b.
                return string.Join(", ", names);
            }
            if (node is EventDeclarationSyntax)
                return ((EventDeclarationSyntax)node).Identifier.ValueText;
            if (node is PropertyDeclarationSyntax)
                return ((PropertyDeclarationSyntax)node).Identifier.ValueText;
            if (node is IndexerDeclarationSyntax)
                return "this" + ((IndexerDeclarationSyntax)node).ParameterList.ToString();
            if (node is OperatorDeclarationSyntax)
            {
                OperatorDeclarationSyntax op = (OperatorDeclarationSyntax)node;
                return "operator " + op.OperatorToken.ValueText + op.ParameterList.ToString();
            }
            if (node is ConversionOperatorDeclarationSyntax)
            {
                ConversionOperatorDeclarationSyntax op = (ConversionOperatorDeclarationSyntax)node;
                // A conversion is named by its target type and parameters, for example operator
                // int(Money m); the implicit or explicit keyword is not part of the name.
                return "operator " + op.Type.ToString() + op.ParameterList.ToString();
            }

            // Extern aliases, attribute lists, global statements and catch-all members are named
            // by their whole trimmed text, so any edit changes their identifier.
            return node.ToString().Trim();
        }

        static string GetBody(SyntaxNode node)
        {
            // Constructors, destructors, methods and operators give their block or their =>
            // expression; a declaration without a body, such as an abstract method, gives null.
            BaseMethodDeclarationSyntax method = node as BaseMethodDeclarationSyntax;
            if (method != null)
            {
                if (method.Body != null)
                    return method.Body.ToString();
                if (method.ExpressionBody != null)
                    return method.ExpressionBody.ToString();
                return null;
            }

            BasePropertyDeclarationSyntax property = node as BasePropertyDeclarationSyntax;
            // Properties, indexers and events give their accessor list; an expression-bodied
            // property has no accessor list and gives null.
            if (property != null && property.AccessorList != null)
                return property.AccessorList.ToString();

            return null;
        }
    }
}
