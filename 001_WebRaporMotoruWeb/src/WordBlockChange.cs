/*
 * Pairs the active and draft values of one numbered block in a part with a content-or-layout
 * change flag.
 */
using WebRaporMotoru;

namespace WebRaporMotoru.Web;

sealed record WordBlockChange(
    string Part,
    int Block,
    string Active,
    string Draft,
    bool ContentOrLayoutChanged);
