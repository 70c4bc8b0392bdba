namespace Fenrefen.Agent.Core.Models;

/// <summary>Where one item of the model's to-do list stands (todo_write).</summary>
public enum TodoStatus { Pending, InProgress, Done }
