// Stand-in for the Z.EntityFramework.Extensions library (not served by any registry here):
// only the four calls the server functions make, done with EF Core itself. Each one runs on the
// context's connection, so it joins the transaction that is open there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Z.EntityFramework.Extensions;

namespace Microsoft.EntityFrameworkCore
{
    public static class BatchExtensions
    {
        /// <summary>One set-based UPDATE of the rows the query selects, with the values of the member initializer.</summary>
        public static int UpdateFromQuery<T>(this IQueryable<T> query, Expression<Func<T, T>> updateFactory) where T : class =>
            query.ExecuteUpdate(UpdateExpression.SetCalls(updateFactory));

        public static int DeleteFromQuery<T>(this IQueryable<T> query) where T : class => query.ExecuteDelete();

        /// <summary>Inserts one row; its generated key is set on the entity.</summary>
        public static void SingleInsert<T>(this DbSet<T> set, T entity) where T : class
        {
            set.Add(entity).Context.SaveChanges();
        }

        public static void BulkInsert<T>(this DbSet<T> set, IEnumerable<T> entities) where T : class
        {
            DbContext context = null;
            foreach (var entity in entities) context = set.Add(entity).Context;
            context?.SaveChanges();
        }
    }
}

namespace Z.EntityFramework.Extensions
{
    /// <summary>Turns <c>u =&gt; new T { A = ..., B = ... }</c> into EF Core's SetProperty calls.</summary>
    public static class UpdateExpression
    {
        public static Expression<Func<SetPropertyCalls<T>, SetPropertyCalls<T>>> SetCalls<T>(Expression<Func<T, T>> updateFactory)
        {
            if (!(updateFactory.Body is MemberInitExpression init))
                throw new ArgumentException("UpdateFromQuery needs a member initializer: u => new T { ... }");

            var row = updateFactory.Parameters[0];
            var calls = Expression.Parameter(typeof(SetPropertyCalls<T>), "s");
            Expression body = calls;
            foreach (var binding in init.Bindings.Cast<MemberAssignment>())
            {
                var type = binding.Expression.Type;
                var property = Expression.Lambda(Expression.MakeMemberAccess(row, binding.Member), row);
                var value = Expression.Lambda(new Evaluator(row).Visit(binding.Expression), row);
                var setProperty = typeof(SetPropertyCalls<T>).GetMethods()
                    .Single(m => m.Name == nameof(SetPropertyCalls<T>.SetProperty) &&
                                 m.GetParameters()[1].ParameterType.IsGenericType &&
                                 m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>))
                    .MakeGenericMethod(type);
                body = Expression.Call(body, setProperty, property, value);
            }

            return Expression.Lambda<Func<SetPropertyCalls<T>, SetPropertyCalls<T>>>(body, calls);
        }

        /// <summary>Replaces each largest part that does not read the row with its value, computed here.</summary>
        private sealed class Evaluator : ExpressionVisitor
        {
            private readonly ParameterExpression _row;

            public Evaluator(ParameterExpression row) => _row = row;

            public override Expression Visit(Expression node)
            {
                if (node == null || node is ConstantExpression || node is ParameterExpression || node is LambdaExpression || readsRow(node))
                    return base.Visit(node);
                return Expression.Constant(Expression.Lambda(node).Compile().DynamicInvoke(), node.Type);
            }

            private bool readsRow(Expression node)
            {
                var finder = new RowFinder(_row);
                finder.Visit(node);
                return finder.Found;
            }
        }

        private sealed class RowFinder : ExpressionVisitor
        {
            private readonly ParameterExpression _row;

            public RowFinder(ParameterExpression row) => _row = row;

            public bool Found { get; private set; }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found |= node == _row;
                return node;
            }
        }
    }
}
