using System.Collections.Generic;

namespace QuataTo.Services;

/// Ответ workshop-query.php: страница результатов поиска по мастерской.
public class WorkshopQueryResult
{
    /// <summary>
    /// Collections default to empty so that a missing array deserializes as an empty list. An
    /// explicit JSON null still yields null.
    /// </summary>
    public List<WorkshopBrowseItem> Items { get; set; } = new();
    public int Total { get; set; }
    public int TotalPages { get; set; }
    /// Номер страницы с 1.
    public int? Page { get; set; }
}

/// Строка результатов поиска по мастерской.
public class WorkshopBrowseItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string PreviewUrl { get; set; } = "";
    public string? CreatorName { get; set; }
    public long FileSize { get; set; }
    public long Subscriptions { get; set; }
    public List<string> Tags { get; set; } = new();
}

/// Карточка мода из workshop-details.php.
public class WorkshopDetailsItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string PreviewUrl { get; set; } = "";
    /// <summary>
    /// Same empty defaults as WorkshopBrowseItem.
    /// </summary>
    public List<string> AdditionalPreviews { get; set; } = new();
    /// SteamID64 автора.
    public string? Creator { get; set; }
    public string? CreatorName { get; set; }
    public string? CreatorAvatar { get; set; }
    public long FileSize { get; set; }
    /// Unix-время, секунды.
    public long TimeUpdated { get; set; }
    public long Subscriptions { get; set; }
    public List<string> Tags { get; set; } = new();
    /// HTML.
    public string? Description { get; set; }
    public string? Url { get; set; }
    /// id модов-зависимостей.
    public List<string> Dependencies { get; set; } = new();
}
