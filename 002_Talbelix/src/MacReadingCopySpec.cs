internal sealed record MacReadingCopySpec(int Tables=0,int Notes=0);
