# A window of the tests that scrolls an image on wheel input, 60 pixels a notch. Tk hands X wheel
# buttons 6 and 7 on as Shift with buttons 4 and 5, which scroll sideways here.
# Usage: wish scrollview.tcl image.png x y width height
lassign $argv file x y width height
image create photo content -file $file
canvas .c -width $width -height $height -highlightthickness 0 -borderwidth 0 -xscrollincrement 60 -yscrollincrement 60 -scrollregion [list 0 0 [image width content] [image height content]]
.c create image 0 0 -anchor nw -image content
pack .c
wm geometry . +$x+$y
bind .c <ButtonPress> {
    set step [expr {%b == 5 ? 1 : %b == 4 ? -1 : 0}]
    if {%s & 1} { .c xview scroll $step units } else { .c yview scroll $step units }
}
update
puts ready
flush stdout
