using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace FenveTro.MVVM.Database
{
    public interface IDatabaseService
    {
        int Count<T>() where T : new();
        /// <summary>
        /// The first row matching the predicate, or null when none does. Without a predicate: the
        /// first row, or a new T (not stored yet, Id 0) when the table is empty (single-row settings).
        /// </summary>
        T GetItem<T>(Expression<Func<T, bool>> predicate = null) where T : class, new();
        bool Exists<T>(Expression<Func<T, bool>> predicate) where T : new();
        List<T> GetItems<T>(Expression<Func<T, bool>> predicate = null) where T : new();
        /// <summary>Inserts a row whose key is 0, replaces the row with the same key otherwise.</summary>
        void InsertUpdateItem<T>(T item) where T : new();
        void DeleteItem<T>(T item) where T : new();
        void DeleteItems<T>() where T : new();
    }
}
