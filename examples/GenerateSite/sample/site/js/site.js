// sample script
function greet(name) {
    var message = "Hello " + name;
    console.log(message);
}
greet("site");
