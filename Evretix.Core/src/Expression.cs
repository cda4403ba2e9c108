/*
 * Defines the expression tree that formulas evaluate. Each node computes a value from a module,
 * used for names, and a chain of scopes, used for lambda arguments. Nodes deriving from Expression
 * evaluate through a wrapper that turns any exception into an Error holding the node's type name
 * and its at value. A failure deep in the tree therefore arrives wrapped once per enclosing node.
 * Lambdas become delegates over argument lists, which call nodes invoke after evaluating the
 * callee and the arguments.
 */
using System;
using System.Collections.Generic;

namespace Evretix.Core
{
    /// <summary>
    /// One level of local values; Outer links to the enclosing level, or is null at the outermost
    /// one.
    /// </summary>
    public class Scope
    {
        public readonly Scope? Outer;
        public readonly IReadOnlyList<object?> Locals;

        public Scope(Scope? outer, IReadOnlyList<object?> locals)
        {
            Outer = outer;
            Locals = locals;
        }
    }

    public class LiteralExpression : IExpression
    {
        private readonly object? value;

        public LiteralExpression(object? value)
        {
            this.value = value;
        }

        /// <summary>
        /// Returns the stored value without Error wrapping, because this type does not derive from
        /// Expression.
        /// </summary>
        public object? Evaluate(IModule module, Scope? scope) => value;
    }

    public abstract class Expression : IExpression
    {
        protected readonly int at;

        protected Expression(int at)
        {
            this.at = at;
        }

        public object? Evaluate(IModule module, Scope? scope)
        {
            try
            {
                return DoEvaluate(module, scope);
            }
            catch (Exception e)
            {
                // Errors thrown by DoEvaluate itself, such as "not callable", are wrapped here as
                // well.
                throw new Error(GetType().Name, at, e);
            }
        }

        protected abstract object? DoEvaluate(IModule module, Scope? scope);
    }

    public class ModuleGetExpression : Expression
    {
        private readonly string name;

        public ModuleGetExpression(int at, string name) : base(at)
        {
            this.name = name;
        }

        protected override object? DoEvaluate(IModule module, Scope? scope) => module.Get(name);
    }

    public class ScopeGetExpression : Expression
    {
        private readonly int outer, index;

        public ScopeGetExpression(int at, int outer, int index) : base(at)
        {
            this.outer = outer;
            this.index = index;
        }

        protected override object? DoEvaluate(IModule module, Scope? scope)
        {
            // Walks up outer levels before indexing: outer 0 reads the innermost locals, outer 1
            // the level enclosing them.
            for (var o = outer; o > 0; o--)
                scope = scope!.Outer;

            return scope!.Locals[index];
        }
    }

    public class LambdaExpression : Expression
    {
        private readonly int arguments;
        private readonly IExpression expression;

        public LambdaExpression(int at, int arguments, IExpression expression) : base(at)
        {
            this.arguments = arguments;
            this.expression = expression;
        }

        /// <summary>
        /// The delegate captures the scope current at evaluation. When called, it evaluates the
        /// body in a new level that holds the arguments and whose Outer is that captured scope.
        /// </summary>
        protected override object? DoEvaluate(IModule module, Scope? scope) => new Func<IReadOnlyList<object?>, object?>(xs =>
        {
            // A count mismatch is thrown only when the delegate is called, so it surfaces wrapped
            // in the calling node's Error.
            if (xs.Count != arguments)
                throw new Error("invalid number of arguments", at);

            return expression.Evaluate(module, new Scope(scope, xs));
        });
    }

    public class MemberExpression : Expression
    {
        private readonly IExpression target;
        private readonly string name;

        public MemberExpression(int at, IExpression target, string name) : base(at)
        {
            this.target = target;
            this.name = name;
        }

        protected override object? DoEvaluate(IModule module, Scope? scope)
        {
            if (this.target.Evaluate(module, scope) is not IModule target)
                throw new Error("not module", at);

            return target.Get(name);
        }
    }

    public class CallExpression : Expression
    {
        private readonly IExpression target;
        private readonly IReadOnlyList<IExpression> arguments;

        public CallExpression(int at, IExpression target, IReadOnlyList<IExpression> arguments) : base(at)
        {
            this.target = target;
            this.arguments = arguments;
        }

        protected override object? DoEvaluate(IModule module, Scope? scope)
        {
            // The callee is evaluated first and must be a delegate over an argument list, as
            // LambdaExpression and some builtins produce; the arguments are then evaluated left to
            // right.
            if (this.target.Evaluate(module, scope) is not Func<IReadOnlyList<object?>, object?> target)
                throw new Error("not callable", at);

            var arguments = new object?[this.arguments.Count];

            for (var i = 0; i < arguments.Length; i++)
                arguments[i] = this.arguments[i].Evaluate(module, scope);

            return target(arguments);
        }
    }

    public class UnaryExpression : Expression
    {
        private readonly IExpression x;
        private readonly Func<object?, object?> apply;

        public UnaryExpression(int at, IExpression x, Func<object?, object?> apply) : base(at)
        {
            this.x = x;
            this.apply = apply;
        }

        protected override object? DoEvaluate(IModule module, Scope? scope) => apply(x.Evaluate(module, scope));
    }

    public class BinaryExpression : Expression
    {
        private readonly IExpression x, y;
        private readonly Func<object?, object?, object?> apply;

        public BinaryExpression(int at, IExpression x, IExpression y, Func<object?, object?, object?> apply) : base(at)
        {
            this.x = x;
            this.y = y;
            this.apply = apply;
        }

        /// <summary>
        /// Both operands are always evaluated, x before y, before apply runs, with no
        /// short-circuit.
        /// </summary>
        protected override object? DoEvaluate(IModule module, Scope? scope) => apply(x.Evaluate(module, scope), y.Evaluate(module, scope));
    }

    public class ConditionalExpression : Expression
    {
        private readonly IExpression condition;
        private readonly IExpression x, y;

        public ConditionalExpression(int at, IExpression condition, IExpression x, IExpression y) : base(at)
        {
            this.condition = condition;
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Only the chosen branch is evaluated; a null condition converts to false and selects y.
        /// </summary>
        protected override object? DoEvaluate(IModule module, Scope? scope) => (Convert.ToBoolean(condition.Evaluate(module, scope)) ? x : y).Evaluate(module, scope);
    }
}
