/*
 * Models an immutable span between two DateTime values, where the constructor rejects a start that
 * comes after the end. Every factory method goes through that constructor, so Create throws on a
 * reversed pair, while CreateValid first passes the pair through DateTimeEx.Min and Max. Union
 * spans from the smaller start to the larger end of both inputs. Unioning with a single instant
 * treats it as a zero-length range. Contains treats the end as exclusive, so an empty range
 * contains nothing. ContainsInclusively also accepts the end point.
 */
namespace BelneVan.Adem.Agents.Core;

/// <summary>
/// DateTime range utility.
/// </summary>
public sealed record DateTimeRange
{
    #region Instance Members

    /// <summary>
    /// Gets or initializes the starting DateTime of this instance.
    /// </summary>
    public DateTime Start
    {
        get;
        init;
    }
    
    /// <summary>
    /// Gets or initializes the ending DateTime of this instance.
    /// </summary>
    public DateTime End
    {
        get;
        init;
    }

    /// <summary>
    /// Gets whether this instance is empty.
    /// </summary>
    public bool IsEmpty => this.Start == this.End;
    
    /// <summary>
    /// Gets the duration of this instance.
    /// </summary>
    public TimeSpan Duration => this.End - this.Start;
    
    /// <summary>
    /// Initialize a new instance of <see cref="DateTimeRange"/> class with the specified
    /// starting and ending DateTime.
    /// </summary>
    /// <param name="start">Starting DateTime.</param>
    /// <param name="end">Ending DateTime.</param>
    public DateTimeRange(DateTime start, DateTime end)
    {
        // Equal values are allowed and give an empty range. For example, start 10:00 with end
        // 09:00 throws, while 10:00 with 10:00 gives IsEmpty true and a zero Duration.
        if (start > end)
            throw new ArgumentException($"The start date-time {start:O} must be less than or equal to {end:O}.", nameof(start));
        
        this.Start = start;
        this.End = end;
    }
    
    #endregion
    
    #region Public Methods
    
    /// <summary>
    /// Check whether the specified DateTime is within this instance.
    /// </summary>
    /// <param name="dateTime">The <see cref="DateTime"/> to check.</param>
    public bool Contains(DateTime dateTime) => dateTime >= this.Start && dateTime < this.End;

    /// <summary>
    /// Unlike Contains, the end point counts here. For 10:00 to 11:00, the value 11:00 is inside
    /// here but not for Contains, and a zero-length range contains its single instant.
    /// </summary>
    public bool ContainsInclusively(DateTime dateTime) => dateTime >= this.Start && dateTime <= this.End;

    /// <summary>
    /// Create a <see cref="DateTimeRange"/> instance that is the union of two <see cref="DateTimeRange"/> instances.
    /// </summary>
    public static DateTimeRange Union(DateTimeRange range1, DateTimeRange range2) => Create(DateTimeEx.Min(range1.Start, range2.Start), DateTimeEx.Max(range1.End, range2.End));
    
    /// <summary>
    /// Create a <see cref="DateTimeRange"/> instance that is the union with this instance.
    /// </summary>
    public DateTimeRange Union(DateTimeRange range) => DateTimeRange.Union(this, range);
    
    /// <summary>
    /// Create a <see cref="DateTimeRange"/> instance that is the union with the specified <see cref="DateTime"/>.
    /// </summary>
    public DateTimeRange Union(DateTime dateTime) => DateTimeRange.Union(this, DateTimeRange.Create(dateTime));
    
    #endregion
    
    #region Helpers

    /// <summary>
    /// Create a <see cref="DateTimeRange"/> instance that has the specified starting
    /// and ending DateTime values.
    /// </summary>
    /// <param name="start">Starting DateTime.</param>
    /// <param name="end">Ending DateTime.</param>
    public static DateTimeRange Create(DateTime start, DateTime end) => new(start, end);
    
    /// <summary>
    /// Create a <see cref="DateTimeRange"/> instance that has the same starting and
    /// ending DateTime value.
    /// </summary>
    public static DateTimeRange Create(DateTime dateTime) => new(dateTime, dateTime);
    
    /// <summary>
    /// Create a <see cref="DateTimeRange"/> instance that is valid regardless the <paramref name="first"/> is smaller
    /// than the <paramref name="second"/>, or not.
    /// E.g.
    /// 1.<c>DateTimeRange.CreateValid(DateTime.Now, DateTime.Now.AddDays(1))</c> will be <c>&lt;DateTime.Now, DateTime.Now.AddDays(1)&gt;</c>;
    /// 2.<c>DateTimeRange.CreateValid(DateTime.Now.AddDays(1), DateTime.Now)</c> will be <c>&lt;DateTime.Now, DateTime.Now.AddDays(1)&gt;</c>.
    /// </summary>
    public static DateTimeRange CreateValid(DateTime first, DateTime second) => new(DateTimeEx.Min(first, second), DateTimeEx.Max(first, second));
    
    #endregion
}
