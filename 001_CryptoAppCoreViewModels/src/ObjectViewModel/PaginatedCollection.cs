using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace CryptoApp.Core.ViewModels.ObjectViewModel;

/// <summary>
/// Ongoing paging off an enumeration.
/// </summary>
public partial class PaginatedCollection<T> : ObservableObject
{
	public AsyncRelayCommand LoadMoreCommand { get; protected set; }

	[ObservableProperty]
	ObservableCollection<T> collection;

	[ObservableProperty]
	bool canLoadMore;

	int currentPosition = 0;
	int chunkSize = 10;
	IEnumerable<T> source;
	public IEnumerable<T> Source => source;

	public PaginatedCollection(IEnumerable<T> source)
	{
		this.source = source;
		Collection = new ObservableCollection<T>();
		// LoadMore has no await, so it runs synchronously here. The first chunk of up to 10 items
		// is in Collection before the constructor returns.
		LoadMore();

		LoadMoreCommand = new AsyncRelayCommand(() => LoadMore());
	}

	/// <summary>
	/// Conditionally add a chunk to the end of the current collection.
	/// </summary>
	async Task LoadMore()
	{
		// The end is clamped to the source size. Position 20 with 25 items gives end 25, so only 5
		// are added.
		int end = currentPosition + chunkSize;
		// The source is counted again on every load, and ElementAt is called per item. A source
		// that changes between loads shifts the next chunk.
		int countsource = source.Count();
		if (end > countsource)
		{
			end = countsource;
		}

		// add new items
		for (int i = currentPosition; i < end; i++)
		{
			Collection.Add(source.ElementAt(i));
			currentPosition++;
		}

		// Check if there are more items
		CanLoadMore = Collection.Count < source.Count();
	}
}
